using System.Data;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Production documents (Uretimler, program 5-2-2) and the operation productions entered on tree
/// work orders (UrunAgacIsemirleriOperasyonlariUretimleri). With ownOnly set, only the user's own
/// entries are listed and deleted.
/// </summary>
internal sealed class ProductionDocumentStore(SqlConnection connection, ProductionDocumentContext context, int timeout, bool ownOnly)
{
    /// <summary>
    /// Operation productions of one work order (0 = every order), newest first, with the
    /// operation, machine and personnel names. Filter "all" lists every entry, "today" only those
    /// dated today; any other filter is an ArgumentException. An entry whose work order is out of
    /// scope is left out. Each row carries its version for a later delete.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> OperationalList(string filter, int order, CancellationToken ct)
    {
        if (filter is not ("all" or "today")) throw new ArgumentException("Operasyon üretim filtresi geçersiz.");
        var rows = await Rows(null, "SELECT TOP(10001) e.*,op.No OperasyonNo,op.Adi OperasyonAdi,mk.Kodu MakineKodu,mk.Adi MakineAdi,p.Adi PersonelAdi,w.No IsEmriNo,w.BolumKodu,w.EkleyenKullaniciId IsEmriEkleyen"
            + " FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri e JOIN dbo.UrunAgacIsemirleri w ON w.Id=e.UrunAgaciIsEmriId AND w.SirketKodu=e.SirketKodu"
            + " LEFT JOIN dbo.UretimOperasyonlari op ON op.Id=e.OperasyonId LEFT JOIN dbo.Makineler mk ON mk.Id=e.MakineTezgahId LEFT JOIN dbo.Personel p ON p.PersonelId=e.PersonelId"
            + " WHERE e.SirketKodu=@c AND (@order=0 OR e.UrunAgaciIsEmriId=@order) AND (@today=0 OR CAST(e.Tarih AS date)=CAST(GETDATE() AS date)) AND (@own=0 OR e.KullaniciId=@user) ORDER BY e.Tarih DESC,e.Id DESC",
            ct, ("@c", context.Company), ("@order", order), ("@today", filter == "today"), ("@own", ownOnly), ("@user", context.UserId));
        if (rows.Count > 10000) throw new CardRuleException("Operasyon üretim listesi 10.000 satırı aşıyor. Bir iş emri seçin.", 409);
        var result = rows.Where(Allowed).ToList();
        foreach (var r in result) r["version"] = SectoralDefinitionStore.Version(Entry(r));
        return result;
    }

    /// <summary>
    /// Deletes one operation production after confirmation, checked against the version the list
    /// gave. The audit row is written in the same transaction.
    /// </summary>
    internal async Task<object> OperationalDelete(ProductionDocumentCommand input, CancellationToken ct)
    {
        if (input.Scope != context.Scope) throw new CardRuleException("Oturum kapsamı değişti. Ekranı yeniden açın.", 409);
        if (!input.Confirmed) throw new ArgumentException("Operasyon üretimi silme onayı gerekiyor.");
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = (await Rows(t, "SELECT e.*,w.BolumKodu FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri e WITH(UPDLOCK,HOLDLOCK) JOIN dbo.UrunAgacIsemirleri w ON w.Id=e.UrunAgaciIsEmriId AND w.SirketKodu=e.SirketKodu WHERE e.Id=@id AND e.SirketKodu=@c",
            ct, ("@id", input.Id), ("@c", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!Allowed(row) || ownOnly && ProductionRecipeStore.I(row, "KullaniciId") != context.UserId) throw new ErpAccessDeniedException();
        if (SectoralDefinitionStore.Version(Entry(row)) != input.Version) throw new CardRuleException("Operasyon üretimi değişti. Listeyi yenileyin.", 409);
        await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 9, 2, ProductionRecipeStore.I(row, "UrunAgaciIsEmriId"), "Operasyon Üretimi Sil", false, ct, true,
            details: ErpBusinessLog.Fields(("Kayıt", input.Id), ("Miktar", ProductionRecipeStore.N(row, "TamamlananMiktar"))));
        using (var q = new SqlCommand("DELETE dbo.UrunAgacIsemirleriOperasyonlariUretimleri WHERE Id=@id AND SirketKodu=@c", connection, t) { CommandTimeout = timeout })
        {
            q.Parameters.AddWithValue("@id", input.Id); q.Parameters.AddWithValue("@c", context.Company);
            await q.ExecuteNonQueryAsync(ct);
        }
        await t.CommitAsync(ct);
        return new { deleted = input.Id, ok = true };
    }

    /// <summary>
    /// The production document print: one row per voucher line of the production (consumption,
    /// output and waste), each carrying the header, its material and the line; a production without
    /// lines prints its header alone. Prices are left out for users without price rights.
    /// </summary>
    internal async Task<ReportDataSnapshot> Print(int id, CancellationToken ct)
    {
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var h = (await Rows(t, "SELECT * FROM dbo.Uretimler WHERE UretimId=@id AND SirketKodu=@c", ct, ("@id", id), ("@c", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!Allowed(h)) throw new ErpAccessDeniedException();
        var header = new Dictionary<string, object?>(h);
        var m = (await Rows(t, "SELECT Kodu,Adi FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@c", ct, ("@id", ProductionRecipeStore.I(h, "MalzemeId")), ("@c", context.Company))).SingleOrDefault();
        header["MalzemeKodu"] = m?.GetValueOrDefault("Kodu"); header["MalzemeAdi"] = m?.GetValueOrDefault("Adi"); header["DurumuYazi"] = ProductionDocuments.Status(ProductionRecipeStore.I(h, "Durumu"));
        var lines = await Rows(t, "SELECT d.Turu SatirTuru,d.MalzemeId SatirMalzemeId,lm.Kodu SatirMalzemeKodu,lm.Adi SatirMalzemeAdi,d.AmbarKodu SatirAmbarKodu,d.Miktar SatirMiktar,d.Brm SatirBrm,d.AnaMiktari SatirAnaMiktari,d.BrmFiyati SatirBrmFiyati,d.Net SatirTutar"
            + " FROM dbo.MalzemeFisleri f JOIN dbo.BelgeDetaylari d ON d.BelgeId=f.Id AND d.Turu=f.Turu AND d.SirketKodu=@c LEFT JOIN dbo.Malzemeler lm ON lm.MalzemeId=d.MalzemeId AND lm.SirketKodu=@c WHERE f.UretimId=@id ORDER BY f.Turu,d.ID",
            ct, ("@id", id), ("@c", context.Company));
        await t.CommitAsync(ct);
        var rows = lines.Count == 0 ? [header] : lines.Select(l => { var r = new Dictionary<string, object?>(header); foreach (var p in l) r[p.Key] = p.Value; return r; }).ToList();
        if (!context.CanPrices) foreach (var r in rows) foreach (var k in r.Keys.Where(k => k is "SatirBrmFiyati" or "SatirTutar" or "ToplamTutar" or "BrmMaliyet" or "HammaddeTutari" or "IscilikTutari").ToArray()) r[k] = null;
        var columns = rows.SelectMany(r => r.Keys).Distinct().Select(key => new ReportDataColumn(key, rows.Select(r => r.GetValueOrDefault(key)).FirstOrDefault(v => v is not null) switch { DateTime => "dateTime", bool => "boolean", short or int or long => "int", decimal or double => "decimal", _ => "string" })).ToArray();
        return new ReportDataSnapshot("ProductionDocument", "Table1", "XtraReportProductionDocumentWeb", [new("Table1", columns, rows)]);
    }

    static object Entry(Dictionary<string, object?> r) => r.Where(p => p.Key != "version").ToDictionary(p => p.Key, p => p.Value);

    private bool Allowed(IReadOnlyDictionary<string, object?> row) =>
        context.Access.Unrestricted || ProductionRecipeStore.S(row, "BolumKodu") == "" || context.Access.Departments.Contains(ProductionRecipeStore.S(row, "BolumKodu"));

    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, t, sql, timeout, ct, args);
}
