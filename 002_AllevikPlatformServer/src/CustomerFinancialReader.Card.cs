/*
 * Reads a customer card's risk figures and its monthly debit and credit totals directly from the
 * company tables. Both queries run on the connection the caller passes, without a transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static partial class CustomerFinancialReader
{
    /// <summary>
    /// The card's risk limit and balance; customer 0 (a new card or a copy) has no movements. The
    /// currency balance sums the movements in the card's currency (DovizTuru above 1).
    /// </summary>
    internal static async Task<CustomerCardRisk> CardRisk(SqlConnection connection, string? company, int customer, string? currency, int timeout, CancellationToken ct)
    {
        // No query runs for id 0 or below, so a new or copied card shows zeros.
        if (customer <= 0) return new(0, 0, 0);
        // An aggregate without GROUP BY returns one row even when there are no movements, so the
        // single ReadAsync always finds a row; the NULL sums then read as 0. The currency part
        // signs each movement's DovizTutar by debit minus credit: a debit movement with DovizTutar
        // 3 adds 3, and a credit movement with DovizTutar 3 subtracts 3.
        using var command = new SqlCommand("SELECT (SELECT Risklimit FROM dbo.Cariler WHERE CariId=@customer AND SirketKodu=@company),SUM(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)),SUM(CASE WHEN h.DovizTuru=@currency AND @currency>1 THEN SIGN(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0))*ISNULL(h.DovizTutar,0) ELSE 0 END) FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@customer", connection) { CommandTimeout = timeout };
        command.Parameters.Add("@company", SqlDbType.NVarChar, 50).Value = (object?)company ?? DBNull.Value;
        command.Parameters.Add("@customer", SqlDbType.Int).Value = customer;
        // A currency that does not parse counts as 1, which makes the currency balance 0.
        command.Parameters.Add("@currency", SqlDbType.Int).Value = int.TryParse(currency, out var c) ? c : 1;
        await using var reader = await command.ExecuteReaderAsync(ct);
        await reader.ReadAsync(ct);
        decimal D(int i) => reader.IsDBNull(i) ? 0 : Convert.ToDecimal(reader.GetValue(i));
        return new(D(0), D(1), D(2));
    }
    /// <summary>
    /// The card's debit and credit sums by month of one year, within the departments (null: all).
    /// </summary>
    internal static async Task<IReadOnlyList<CustomerAccountBucket>> AccountBuckets(SqlConnection connection, string? company, int customer, int year, IReadOnlyList<string>? departments,
        int timeout, CancellationToken ct)
    {
        using var command = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        command.Parameters.Add("@company", SqlDbType.NVarChar, 50).Value = (object?)company ?? DBNull.Value;
        command.Parameters.Add("@customer", SqlDbType.Int).Value = customer;
        command.Parameters.Add("@year", SqlDbType.Int).Value = year;
        // DepartmentScope adds its parameters to this same command while the text is built. Months
        // without movements produce no bucket.
        command.CommandText = "SELECT MONTH(h.Tarih),SUM(ISNULL(h.Borc,0)),SUM(ISNULL(h.Alacak,0)) FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.CariId=@customer AND YEAR(h.Tarih)=@year"
            + DepartmentScope(command, departments) + " GROUP BY MONTH(h.Tarih)";
        var buckets = new List<CustomerAccountBucket>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) buckets.Add(new(reader.GetInt32(0), Convert.ToDecimal(reader.GetValue(1)), Convert.ToDecimal(reader.GetValue(2))));
        return buckets;
    }
}
