using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerRiskReader
{
    /// <summary>
    /// The customer's risk parts inside the caller's transaction: the open account balance (debit
    /// minus credit), the cheques and notes it gave that are still in the portfolio, and their total.
    /// </summary>
    internal static async Task<Dictionary<string, decimal>> Read(SqlConnection connection, SqlTransaction? tx, string company, int id, int timeout, CancellationToken ct)
    {
        var row = (await SqlRowReader.Read(connection, tx,
            "SELECT (SELECT COALESCE(SUM(COALESCE(Borc,0)-COALESCE(Alacak,0)),0) FROM dbo.CariHareketleri WHERE SirketKodu=@company AND CariId=@id) openAccount,\r\n" +
            "(SELECT COALESCE(SUM(Tutar),0) FROM dbo.Cekler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5)) checks,\r\n" +
            "(SELECT COALESCE(SUM(Tutar),0) FROM dbo.Senetler WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5,6,7)) notes",
            timeout, ct, ("@company", company), ("@id", id))).Single();
        decimal openAccount = Convert.ToDecimal(row["openAccount"]), checks = Convert.ToDecimal(row["checks"]), notes = Convert.ToDecimal(row["notes"]);
        return new() { ["openAccount"] = openAccount, ["checks"] = checks, ["notes"] = notes, ["total"] = CustomerRiskRules.Total(openAccount, checks, notes, 0) };
    }
}
