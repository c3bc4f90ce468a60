using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads a currency's rate for a day from the company's rate table (dbo.DovizKurlari).
/// </summary>
internal static class ErpCurrencyRateReader
{
    /// <summary>
    /// The newest positive buying or selling rate dated on the day or up to days-1 days before it:
    /// 1 reads the day only, 10 reaches back nine days. Local currency (1 or below) is always 1. No
    /// quote gives 0 and a null date.
    /// </summary>
    internal static async Task<ErpCurrencyRate> Read(SqlConnection connection, SqlTransaction? transaction, string company, int currency, DateTime date,
        bool buying, int days, int timeout, CancellationToken ct)
    {
        if (currency <= 1) return new(1, date.Date);
        var rows = await SqlRowReader.Read(connection, transaction,
            "SELECT TOP(1) Tarih,AlisKuru,SatisKuru FROM dbo.DovizKurlari WHERE SirketKodu=@company AND DovizTuru=@currency AND Tarih>=@start AND Tarih<@end AND (CASE WHEN @buying=1 THEN AlisKuru ELSE SatisKuru END)>0 ORDER BY Tarih DESC,ID DESC",
            timeout, ct, ("@company", company), ("@currency", currency), ("@start", date.Date.AddDays(1 - Math.Max(1, days))), ("@end", date.Date.AddDays(1)), ("@buying", buying));
        if (rows.Count == 0) return new(0, null);
        return new(Convert.ToDecimal(rows[0][buying ? "AlisKuru" : "SatisKuru"]), Convert.ToDateTime(rows[0]["Tarih"]));
    }
}
