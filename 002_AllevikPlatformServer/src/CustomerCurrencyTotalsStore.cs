/*
 * Builds one grouped query over the customer movements of a date range, with one row per customer
 * and movement currency. The query is narrowed by the caller's customer scope, hidden card types
 * and departments, and by the filter's status, visibility and currency choices. It is read inside
 * a serializable transaction. A result above 100,000 rows is refused as a whole rather than
 * returned in part.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Sums the customer movements of the period per customer and currency, within the caller's
/// customer and department scope, in one serializable read.
/// </summary>
internal sealed class CustomerCurrencyTotalsStore(FormMenu menu, ErpDatabaseSettings settings)
{
    internal async Task<object> Report(CustomerCurrencyTotalsFilter f, CustomerAccess access, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await using SqlCommand q = new() { Connection = c, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
        // Only the dates are kept, and the query takes movements before the day after To, so all
        // of To is included. For example, To of 31 March 15:00 ends at 1 April 00:00.
        q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@from", f.From.Date); q.Parameters.AddWithValue("@to", f.To.Date);
        string listSetup = "";
        string scope = MaterialService.Scope(q, access, "CAR");
        // Hidden card types are passed as an XML list, materialized before the SELECT and excluded
        // by CAR.Turu. Unrestricted callers skip this step.
        if (!access.Unrestricted && access.HiddenTypes.Count > 0) { q.Parameters.Add("@types", SqlDbType.Xml).Value = SqlXmlList.Serialize(access.HiddenTypes).Xml; listSetup += SqlXmlList.Materialize("@types"); scope += " AND CAR.Turu NOT IN(SELECT CONVERT(smallint,value) FROM " + SqlXmlList.Rows("@types") + ")"; }
        string dept = CustomerFinancialReader.DepartmentScope(q, access.Unrestricted ? null : access.Departments);
        var status = f.Status == "active" ? " AND CAR.Aktif=1" : f.Status == "passive" ? " AND CAR.Aktif=0" : "";
        var hidden = f.Hidden == "normal" ? " AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)" : f.Hidden == "hidden" ? " AND h.GizliBelge=1" : "";
        // A movement with no currency is treated as currency 1 and dropped along with those.
        var currency = f.HideTry ? " AND COALESCE(h.DovizTuru,1)<>1" : "";
        // TOP(100001) reads one row past the limit so an overflow can be detected. Foreign amounts
        // are summed apart for debit and credit movements, chosen by whether Borc or Alacak is
        // nonzero.
        q.CommandText = $"SET NOCOUNT ON; {listSetup}SELECT TOP(100001) CAR.CariId id,CAR.Kodu code,CAR.Adi name,h.DovizTuru currencyId,COALESCE(d.[MerkezBankasıKodu],N'TRY') currency,\r\n SUM(COALESCE(h.Borc,0)) debit,SUM(COALESCE(h.Alacak,0)) credit,\r\n SUM(CASE WHEN h.Borc<>0 THEN COALESCE(h.DovizTutar,0) ELSE 0 END) foreignDebit,SUM(CASE WHEN h.Alacak<>0 THEN COALESCE(h.DovizTutar,0) ELSE 0 END) foreignCredit\r\nFROM dbo.CariHareketleri h JOIN dbo.Cariler CAR ON CAR.CariId=h.CariId AND CAR.SirketKodu=h.SirketKodu LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru\r\nWHERE h.SirketKodu=@company AND h.GirisCikisKodu<>0 AND h.Tarih>=@from AND h.Tarih<DATEADD(day,1,@to) AND ({scope}){status}{hidden}{currency} {dept}\r\nGROUP BY CAR.CariId,CAR.Kodu,CAR.Adi,h.DovizTuru,d.[MerkezBankasıKodu] ORDER BY CAR.Kodu,h.DovizTuru";
        var rows = new List<Dictionary<string, object?>>();
        await using (var reader = await q.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                // Balances are derived here as debit minus credit, so debit 150 and credit 40 give
                // 110.
                var bucket = new CustomerCurrencyBucket(reader["currencyId"] as int?, (decimal)reader["debit"], (decimal)reader["credit"], (decimal)reader["debit"] - (decimal)reader["credit"], (decimal)reader["foreignDebit"], (decimal)reader["foreignCredit"], (decimal)reader["foreignDebit"] - (decimal)reader["foreignCredit"]);
                rows.Add(new() { ["id"] = reader["id"], ["code"] = reader["code"], ["name"] = reader["name"], ["currency"] = reader["currency"], ["currencyId"] = bucket.CurrencyId, ["debit"] = bucket.Debit, ["credit"] = bucket.Credit, ["balance"] = bucket.Balance, ["foreignDebit"] = bucket.ForeignDebit, ["foreignCredit"] = bucket.ForeignCredit, ["foreignBalance"] = bucket.ForeignBalance });
            }
        // The exception is thrown before the commit, so no partial report leaves this method.
        if (rows.Count > 100000) throw new CardRuleException("Cari döviz toplamları 100.000 satır sınırını aşıyor. Tarih aralığını daraltın; kısmi rapor oluşturulmadı.", 409, null);
        await tx.CommitAsync(ct);
        return new { rows, from = f.From.Date, to = f.To.Date };
    }
}
