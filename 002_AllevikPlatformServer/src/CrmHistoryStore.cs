/*
 * Loads a company's CRM history for one request inside a single serializable transaction.
 * Customers are read first and narrowed by the caller's access; salespeople are read unfiltered.
 * The resulting customer ids then restrict every history query, and the query options set date,
 * customer, salesperson and row-count limits. Rows are mapped to typed records by a JSON round
 * trip.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Text.Json;
using System.Data.Common;
using static Allevik.Platform.Application.CrmHistoryRules;

namespace Allevik.Platform.Server;

/// <summary>
/// The connection must already be open, and this class never disposes it.
/// </summary>
internal sealed class CrmHistoryStore(SqlConnection connection, string company, int timeout, CustomerAccess access)
{
    internal async Task<CrmHistoryData> Read(CrmHistorySorguParametreleri query, bool daily, CancellationToken ct)
    {
        // Serializable isolation keeps the customer set and the history rows consistent across the
        // many reads until commit. If any step throws, disposal rolls the transaction back.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        Task<List<Dictionary<string, object?>>> read(string sql, params (string Name, object? Value)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
        var source = await read("SELECT CariId,Kodu,Adi,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company", ("@company", company));
        var customers = source.Where(r => CrmCustomerScope.Allows(r, access)).ToArray();
        // A requested customer outside the allowed set is refused rather than returning empty
        // history.
        if (query.CariId is > 0 && !customers.Any(r => Convert.ToInt32(r["CariId"]) == query.CariId)) throw new ErpAccessDeniedException();
        var people = await read("SELECT PlasiyerId,Kodu,Adi FROM dbo.Plasiyer WHERE SirketKodu=@company", ("@company", company));
        if (query.PlasiyerId is > 0 && !people.Any(r => Convert.ToInt32(r["PlasiyerId"]) == query.PlasiyerId)) throw new ErpAccessDeniedException();
        var data = new CrmHistoryData { Cariler = customers.Select(r => Row<CrmHistoryCustomer>(r)).ToList(), Plasiyer = people.Select(r => Row<CrmHistorySalesperson>(r)).ToList() };
        var ids = SqlXmlList.Serialize(customers.Select(r => Convert.ToInt32(r["CariId"])));
        // Daily reads raise the request to at least 1000 before clamping to 50..2000; for example
        // MaxKayit 400 gives 1000 daily, or 400 otherwise.
        var limit = Math.Clamp(daily ? System.Math.Max(query.MaxKayit, 1000) : query.MaxKayit, 50, 2000);
        // This is the per-table row cap. Limits of 400, 1000 and 2000 give 60, 135 and 260, and
        // small limits still take at least 30.
        var take = System.Math.Max(30, limit / 8 + 10);
        var authorized = "EXISTS(SELECT 1 FROM " + SqlXmlList.Rows("@customers") + " WHERE CAST(value AS int)=";
        // Every table is restricted to allowed customers through the XML id list. A specific
        // customer is added only when not cumulative, and Belgeler matches either representative
        // column for the salesperson.
        async Task<List<CrmHistoryRow>> rows(string table, string fields, string customerField, bool companyField, bool salesperson, string? extra = null, string? join = null, string? customerScope = null, bool dated = true, int? top = null) =>
            (await read($"SELECT TOP(@limit) {fields} FROM dbo.[{table}] a {join} WHERE {authorized}{customerScope ?? "a.[" + customerField + "]"}){(companyField ? " AND a.SirketKodu=@company" : "")}{(dated ? " AND a.Tarih>=@from AND a.Tarih<@to" : "")}{(query.Kumule || query.CariId is null ? "" : " AND " + (customerScope ?? "a.[" + customerField + "]") + "=@customer")}{(!salesperson || query.PlasiyerId is null ? "" : table == "Belgeler" ? " AND (a.TemsilciId=@person OR a.PlasiyerId=@person)" : " AND a.PlasiyerId=@person")}{(extra is null ? "" : " AND " + extra)}{(dated ? " ORDER BY a.Tarih DESC" : "")}", ("@limit", top ?? take), ("@customers", ids), ("@company", company), ("@from", query.Baslangic.Date), ("@to", query.Bitis.Date.AddDays(1)), ("@customer", query.CariId), ("@person", query.PlasiyerId))).Select(Row<CrmHistoryRow>).ToList();
        data.CrmMusteriGorusme = await rows("CrmMusteriGorusme", "a.Id,a.Tarih,a.CariId,a.CariKodu,a.CariAdi,a.PlasiyerId,a.Konu,a.Aciklamalar,a.SiparisTutari", "CariId", false, true);
        // Actions without their own customer fall back to the customer of their parent meeting.
        data.CrmGorusmeAksiyon = await rows("CrmGorusmeAksiyon", "a.Id,a.Tarih,COALESCE(a.CariId,g.CariId) CariId,a.AksiyonTipi,a.Aciklama", "CariId", false, false, null, "LEFT JOIN dbo.CrmMusteriGorusme g ON g.Id=a.CrmGorusmeId", "COALESCE(a.CariId,g.CariId)");
        data.CrmOdemeLinkleri = await rows("CrmOdemeLinkleri", "a.Id,a.Tarih,a.FirmaAdi,a.OlusturulanCariId,a.Aciklama,a.Tutar,a.Silindi", "OlusturulanCariId", false, false, "(a.Silindi IS NULL OR a.Silindi=0)");
        data.Teklifler = await rows("Teklifler", "a.TeklifId,a.Tarih,a.SirketKodu,a.CariId,a.PlasiyerId,a.No,a.Aciklama,a.GenelToplam", "CariId", true, true);
        data.Siparisler = await rows("Siparisler", "a.SiparisId,a.Tarih,a.SirketKodu,a.CariId,a.PlasiyerId,a.No,a.Aciklama,a.GenelToplam", "CariId", true, true);
        data.Belgeler = await rows("Belgeler", "a.BelgeId,a.Tarih,a.SirketKodu,a.Turu,a.CariId,a.TemsilciId,a.PlasiyerId,a.No,a.Aciklama,a.GenelToplam", "CariId", true, true);
        data.CariHareketleri = await rows("CariHareketleri", "a.ID,a.Tarih,a.SirketKodu,a.CariId,a.PlasiyerId,a.HareketModul,a.Turu,a.No,a.Aciklama,a.Tutar", "CariId", true, true, "(a.HareketModul IS NULL OR a.HareketModul NOT IN(3,5))");
        // Opportunities are read only for a single, non-cumulative customer; they ignore dates and
        // are capped at 20 rows.
        if (!query.Kumule && query.CariId is not null) data.CrmFirsatlar = await rows("CrmFirsatlar", "a.Id,a.CariHesapId,a.FırsatKonusu,a.Detay,a.HedefCiro", "CariHesapId", false, false, dated: false, top: 20);
        await tx.CommitAsync(ct);
        return data;
    }
    /// <summary>
    /// Property names must match the column keys for values to land in the record.
    /// </summary>
    internal static T Row<T>(Dictionary<string, object?> row) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(row))!;
}

/// <summary>
/// Each filter is optional and defaults to null.
/// </summary>
internal sealed record CrmLocalQuery(DateTime? From = null, DateTime? To = null, string? Type = null, string? Creator = null, int? Parent = null);

/// <summary>
/// Only Text may be omitted, and then it is null.
/// </summary>
internal sealed record CrmLocalCommand(int Id, string Version, string Scope, string? Text = null);
