using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static partial class CustomerFinancialReader
{
    /// <summary>
    /// The customer's risk exposure as one row: OpenAccount (debit minus credit), Cheques and Notes
    /// it gave that are still in the portfolio (as CustomerRiskReader counts them), Dispatches (its
    /// open, uninvoiced sales dispatches, type 18, when dispatches is set, else 0) and Total. With
    /// locked the rows read stay locked until the caller's transaction ends.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Exposure(SqlConnection connection, SqlTransaction? transaction, string company, int customerId, bool dispatches,
        int timeout, CancellationToken ct, bool locked)
    {
        var hint = locked ? " WITH(HOLDLOCK)" : "";
        var rows = await SqlRowReader.Read(connection, transaction,
            $"SELECT (SELECT COALESCE(SUM(COALESCE(Borc,0)-COALESCE(Alacak,0)),0) FROM dbo.CariHareketleri{hint} WHERE SirketKodu=@company AND CariId=@id) OpenAccount," +
            $"(SELECT COALESCE(SUM(Tutar),0) FROM dbo.Cekler{hint} WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5)) Cheques," +
            $"(SELECT COALESCE(SUM(Tutar),0) FROM dbo.Senetler{hint} WHERE SirketKodu=@company AND VerenCariId=@id AND Durumu IN(0,1,2,3,4,5,6,7)) Notes," +
            $"CASE WHEN @dispatches=1 THEN (SELECT COALESCE(SUM(Net),0) FROM dbo.MalzemeFisleri{hint} WHERE SirketKodu=@company AND CariId=@id AND Durumu=0 AND Turu=18 AND (FaturaId IS NULL OR FaturaId<=0)) ELSE 0 END Dispatches",
            timeout, ct, ("@company", company), ("@id", customerId), ("@dispatches", dispatches));
        foreach (var r in rows)
            r["Total"] = CustomerRiskRules.Total(Convert.ToDecimal(r["OpenAccount"]), Convert.ToDecimal(r["Cheques"]), Convert.ToDecimal(r["Notes"]), Convert.ToDecimal(r["Dispatches"]));
        return rows;
    }
}
