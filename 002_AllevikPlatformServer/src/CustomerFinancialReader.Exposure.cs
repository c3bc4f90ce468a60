using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static partial class CustomerFinancialReader
{
    /// <summary>
    /// The customer's risk as the order print shows it, one row: the open account balance
    /// (OpenAccount), the customer's cheques and notes still in circulation (given by the customer,
    /// status 0–3: portfolio, endorsed, at the bank, as collateral) and the total of its sales
    /// dispatches not yet invoiced. hidden counts hidden documents too. The reads run in the caller's
    /// transaction.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Exposure(SqlConnection connection, SqlTransaction? transaction, string? company, int customer, bool hidden,
        int timeout, CancellationToken ct, bool purchases)
    {
        var dispatchTypes = DispatchDocumentTypes.Types(purchases ? "purchases" : "sales", false, false);
        return await SqlRowReader.Read(connection, transaction,
            SqlXmlList.Materialize("@types") + "SELECT ISNULL((SELECT SUM(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)) FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@customer AND (@hidden=1 OR ISNULL(h.GizliBelge,0)=0)),0) OpenAccount," +
            "ISNULL((SELECT SUM(c.Tutar) FROM dbo.Cekler c WHERE c.SirketKodu=@company AND c.VerenCariId=@customer AND c.Tur=1 AND c.Durumu IN(0,1,2,3) AND (@hidden=1 OR ISNULL(c.GizliBelge,0)=0)),0) Checks," +
            "ISNULL((SELECT SUM(c.Tutar) FROM dbo.Senetler c WHERE c.SirketKodu=@company AND c.VerenCariId=@customer AND c.Tur=1 AND c.Durumu IN(0,1,2,3) AND (@hidden=1 OR ISNULL(c.GizliBelge,0)=0)),0) Notes," +
            $"ISNULL((SELECT SUM(b.GenelToplam) FROM dbo.MalzemeFisleri b WHERE b.SirketKodu=@company AND b.CariId=@customer AND ISNULL(b.FaturaId,0)=0 AND ISNULL(b.Durumu,0)=0 AND b.Turu IN(SELECT value FROM {SqlXmlList.Rows("@types")}) AND (@hidden=1 OR ISNULL(b.GizliBelge,0)=0)),0) Dispatches",
            timeout, ct, ("@company", company), ("@customer", customer), ("@hidden", hidden), ("@types", SqlXmlList.Serialize(dispatchTypes)));
    }
}
