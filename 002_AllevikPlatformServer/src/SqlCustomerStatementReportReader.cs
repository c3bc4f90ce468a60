/*
 * Reads the report fields of given movement ids for one customer and company, keyed by movement
 * id, and adds FaturaKontrolDurumu to each row from CustomerStatementReportRules.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The report fields of the customer's statement movements, by movement id: due date, document
/// number and special code, rate, project, and the purchase-invoice control state
/// (FaturaKontrolDurumu) where the company checks invoice mismatches.
/// </summary>
internal static class SqlCustomerStatementReportReader
{
    internal static async Task<Dictionary<int, Dictionary<string, object?>>> Read(SqlConnection connection, string company, int customerId, int[] ids, bool blocked, int timeout, CancellationToken ct, SqlTransaction? tx)
    {
        var result = new Dictionary<int, Dictionary<string, object?>>();
        // An empty id list returns an empty map with no database call.
        if (ids.Length == 0) return result;
        // The mismatch join only matches when blocked is set and the movement comes from module 3.
        // In every other case KontrolDurumu is null and OdemeBloklu is 0. Ids of another customer
        // or company are silently dropped.
        var rows = await SqlRowReader.Read(connection, tx, SqlXmlList.Materialize("@ids") +
            "SELECT h.ID,h.Vade,h.BelgeNo,h.BelgeOzelKodu,h.DovizKuru,h.HareketModul,h.HareketBelgeId,h.Turu,h.BolumKodu,COALESCE(j.Adi,N'') ProjeAdi,u.Durumu KontrolDurumu,CONVERT(bit,COALESCE(u.OdemeBloklu,0)) OdemeBloklu " +
            "FROM dbo.CariHareketleri h LEFT JOIN dbo.ProjeKodlari j ON j.Id=h.ProjeId AND j.SirketKodu=h.SirketKodu " +
            "LEFT JOIN dbo.AlisFaturaUyusmazlik u ON @blocked=1 AND h.HareketModul=3 AND u.BelgeId=h.HareketBelgeId AND u.SirketKodu=h.SirketKodu " +
            "WHERE h.SirketKodu=@company AND h.CariId=@id AND h.ID IN(SELECT CONVERT(int,value) FROM " + SqlXmlList.Rows("@ids") + ")",
            timeout, ct, ("@company", company), ("@id", customerId), ("@blocked", blocked), ("@ids", SqlXmlList.Serialize(ids)));
        foreach (var r in rows)
        {
            r["FaturaKontrolDurumu"] = CustomerStatementReportRules.Blocked(blocked, Convert.ToInt32(r["HareketModul"] ?? 0), Convert.ToInt32(r["Turu"] ?? 0),
                r["KontrolDurumu"] is null ? null : Convert.ToInt32(r["KontrolDurumu"]), r["OdemeBloklu"] is true);
            // Ids missing from the result have no entry, so callers must expect gaps.
            result[Convert.ToInt32(r["ID"])] = r;
        }
        return result;
    }
}
