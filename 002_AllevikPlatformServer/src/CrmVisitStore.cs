/*
 * Reads all the data the visit ledger needs inside one Serializable transaction, so customer,
 * salesperson, mobile-transfer and CRM history rows come from one consistent view. Read first
 * loads the customers and salespeople that CustomerAccess allows and rejects a salesperson who is
 * not among them. It then serializes the customer ids and codes into XML parameters that the later
 * predicates can use. The queries run one after another on the same transaction, and it commits
 * only after all of them return.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>Ziyaret defteri için CRM ve Mobil aktarım tablolarını tutarlı anlık görüntüyle okur.</summary>
internal sealed class CrmVisitStore(SqlConnection connection, string company, int timeout, CustomerAccess access)
{
    internal async Task<CrmVisitData> Read(DateTime from, DateTime to, int salesperson, CancellationToken ct)
    {
        using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        CrmReportDataReader reader = new(connection, tx, company, timeout, access);
        List<Dictionary<string, object?>> customers = await reader.Customers(ct);
        List<Dictionary<string, object?>> people = await reader.People(ct);
        // A salesperson of 0 or below means no filter. A positive id must appear in People. For
        // example, asking for 7 when People returns only 3 and 5 throws ErpAccessDeniedException
        // before any history is read.
        if (salesperson > 0 && !people.Any(p => Convert.ToInt32(p["PlasiyerId"]) == salesperson))
            throw new ErpAccessDeniedException();
        CrmVisitData data = new()
        {
            Cariler = [.. customers.Select(CrmReportDataReader.Map<CrmHistoryCustomer>)],
            Plasiyer = [.. people.Select(CrmReportDataReader.Map<CrmHistorySalesperson>)]
        };
        // Both lists are serialized once and reused by every query.
        SqlXmlList.Parameter ids = SqlXmlList.Serialize(data.Cariler.Select(c => c.CariId));
        SqlXmlList.Parameter codes = SqlXmlList.Serialize(data.Cariler.Select(c => c.Kodu));
        string id = CrmReportDataReader.CustomerPredicate("a.CariId", "@customers");
        string code = CrmReportDataReader.CustomerCodePredicate("a.CARIKOD");
        string mobile = CrmReportDataReader.MobilePredicate(false);
        // Every call passes all five parameters, even those its SQL does not reference, then maps
        // each raw row to T.
        async Task<List<T>> Rows<T>(string sql)
        {
            List<Dictionary<string, object?>> raw = await reader.Rows(sql, ct, ("@customers", ids), ("@codes", codes), ("@company", company), ("@from", from), ("@to", to));
            return [.. raw.Select(CrmReportDataReader.Map<T>)];
        }
        // Route rows are filtered by company and customer code only, with no date range.
        data.ST_TABLO_RUT = await Rows<CrmVisitMobile>("SELECT a.STKOD,a.CARIKOD,a.GUNNO,a.FIRMNR FROM dbo.ST_TABLO_RUT a WHERE a.FIRMNR=@company AND " + code);
        data.ST_TABLO_ZIYARET = await Rows<CrmVisitMobile>("SELECT a.STKOD,a.CARIKOD,a.ZIYARETZAMAN,a.SIPARISTUTARI,a.TAHSILATTUTARI,a.ACIKLAMA,a.YENIMUSTERIUNVANI FROM dbo.ST_TABLO_ZIYARET a WHERE a.ZIYARETZAMAN>=@from AND a.ZIYARETZAMAN<=@to AND " + mobile);
        // A collection slip matches when either its document date TARIH or its mobile record time
        // MOBILKAYITZAMAN lies within [from, to], both ends inclusive. It passes true to
        // MobilePredicate, unlike the visit query.
        data.ST_TABLO_TAHSILATFIS = await Rows<CrmVisitMobile>("SELECT a.STKOD,a.CARIKOD,a.TARIH,a.MOBILKAYITZAMAN,a.DURUMU,a.TOPLAM,a.ACIKLAMA FROM dbo.ST_TABLO_TAHSILATFIS a WHERE ((a.TARIH>=@from AND a.TARIH<=@to) OR (a.MOBILKAYITZAMAN>=@from AND a.MOBILKAYITZAMAN<=@to)) AND " + CrmReportDataReader.MobilePredicate(true));
        data.Teklifler = await Rows<CrmHistoryRow>("SELECT a.TeklifId,a.SirketKodu,a.CariId,a.PlasiyerId,a.Tarih,a.Turu,a.Durumu,a.GenelToplam,a.Aciklama FROM dbo.Teklifler a WHERE a.SirketKodu=@company AND a.Tarih>=@from AND a.Tarih<=@to AND " + id);
        data.Siparisler = await Rows<CrmHistoryRow>("SELECT a.SiparisId,a.SirketKodu,a.CariId,a.PlasiyerId,a.Tarih,a.Turu,a.Durumu,a.GenelToplam,a.Aciklama FROM dbo.Siparisler a WHERE a.SirketKodu=@company AND a.Tarih>=@from AND a.Tarih<=@to AND " + id);
        data.Belgeler = await Rows<CrmHistoryRow>("SELECT a.BelgeId,a.SirketKodu,a.CariId,a.PlasiyerId,a.Tarih,a.Turu,a.Durumu,a.GenelToplam,a.Aciklama FROM dbo.Belgeler a WHERE a.SirketKodu=@company AND a.Tarih>=@from AND a.Tarih<=@to AND " + id);
        // The meeting time is used when present and falls back to Tarih otherwise.
        data.CrmMusteriGorusme = await Rows<CrmHistoryRow>("SELECT a.Id,a.CariId,a.CariKodu,a.CariAdi,a.PlasiyerId,a.Tarih,a.GorusZamani,a.SiparisTutari,a.OdemeTutari,a.GorusmeYapan,a.Konu FROM dbo.CrmMusteriGorusme a WHERE COALESCE(a.GorusZamani,a.Tarih)>=@from AND COALESCE(a.GorusZamani,a.Tarih)<=@to AND " + id);
        data.CariHareketleri = await Rows<CrmHistoryRow>("SELECT a.ID,a.SirketKodu,a.CariId,a.PlasiyerId,a.Tarih,a.Turu,a.Alacak,a.Tutar,a.SerbestCariAdi,a.Aciklama FROM dbo.CariHareketleri a WHERE a.SirketKodu=@company AND a.Tarih>=@from AND a.Tarih<=@to AND " + id);
        await tx.CommitAsync(ct);
        return data;
    }
}
