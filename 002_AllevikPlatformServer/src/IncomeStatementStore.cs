/*
 * Reads the data behind a product income statement from the company database: the filter choices,
 * and one year's sales, returns and cost by month with the projects the user may see. Options
 * opens its own connection. ReadSnapshot runs on the caller's connection and transaction. Both
 * splice a SqlFinancialReportScope condition into the query text and pass the user's access codes
 * and departments as JSON parameters beside it. ReadSnapshot always returns twelve months and adds
 * the filter's manual adjustments to sales.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application.IncomeStatement;

namespace Allevik.Platform.Server;

/// <summary>
/// The product income statement's reads: its choices (material categories and the warehouses in
/// the user's scope) and the year's sales documents by month, with the projects the user may see.
/// Sales are the sales invoice lines (types 7-10), returns the sales return lines (type 3); the
/// cost of a line is its main quantity at its FIFO cost.
/// </summary>
internal sealed class IncomeStatementStore(FormMenu menu, ErpDatabaseSettings settings)
{
    internal async Task<object> Options(CustomerAccess access, CancellationToken ct)
    {
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The scope condition is built for the alias w and concatenated into the SQL, so the
        // warehouse query below has to supply @company, @codes and @departments with it.
        var scope = await new SqlFinancialReportScope(connection, null, access, settings.CommandTimeoutSeconds).Where("MalzemeAmbarlari", "w", ct, false);
        var warehouses = await SqlRowReader.Read(connection, null, "SELECT w.AmbarKodu code,w.Adi name FROM dbo.MalzemeAmbarlari w WHERE " + scope + " ORDER BY w.AmbarKodu",
            settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@codes", JsonSerializer.Serialize(access.Codes)), ("@departments", JsonSerializer.Serialize(access.Departments)));
        // Categories are limited by company only; unlike warehouses, they get no access scope.
        var categories = await SqlRowReader.Read(connection, null, "SELECT Kategorikodu code,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company ORDER BY Kategorikodu",
            settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        return new { categories, warehouses };
    }

    internal async Task<IncomeSnapshot> ReadSnapshot(IncomeStatementFilter filter, CustomerAccess access, SqlConnection connection, SqlTransaction tx, CancellationToken ct)
    {
        // The scope is built on the caller's transaction so its own lookups run inside it. @from
        // is the first day of FromMonth clamped to 1–12 (a FromMonth of 14 counts December only),
        // and @end is the first day of the next year. One argument array serves both queries.
        var scope = new SqlFinancialReportScope(connection, tx, access, settings.CommandTimeoutSeconds);
        (string, object?)[] args = [("@company", menu.SirketNo), ("@codes", JsonSerializer.Serialize(access.Codes)), ("@departments", JsonSerializer.Serialize(access.Departments)),
            ("@from", new DateTime(filter.Year, Math.Clamp(filter.FromMonth, 1, 12), 1)), ("@end", new DateTime(filter.Year + 1, 1, 1)), ("@project", filter.ProjectId), ("@hidden", filter.Hidden),
            ("@categories", JsonSerializer.Serialize(filter.Categories)), ("@warehouses", JsonSerializer.Serialize(filter.Warehouses))];
        // The project list gets its own scope condition for the alias p. It ignores the year,
        // month, category and warehouse filters.
        var projects = await SqlRowReader.Read(connection, tx, "SELECT p.Id,p.Kodu,p.Adi FROM dbo.ProjeKodlari p WHERE " + await scope.Where("ProjeKodlari", "p", ct) + " ORDER BY p.Kodu",
            settings.CommandTimeoutSeconds, ct, args);
        // Sales sums the Net of types 7–10 and Returns the Net of type 3. Cost adds quantity ×
        // FIFO cost for sales and subtracts it for returns: a sale of 5 at 2 and a return of 1 at
        // 2 give 10 − 2 = 8. An empty category or warehouse list serializes as [] and switches
        // that filter off. A @project of 0 means every project. Grouping by MONTH alone is enough
        // because the range never leaves one year.
        var months = await SqlRowReader.Read(connection, tx, $"""
SELECT MONTH(d.Tarih) Ay,
  SUM(CASE WHEN d.Turu IN(7,8,9,10) THEN ISNULL(d.Net,0) ELSE 0 END) Sales,
  SUM(CASE WHEN d.Turu=3 THEN ISNULL(d.Net,0) ELSE 0 END) Returns,
  SUM(CASE WHEN d.Turu=3 THEN -1 ELSE 1 END*ISNULL(d.AnaMiktari,0)*ISNULL(d.FifoMaliyeti,0)) Cost
FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@end AND d.Turu IN(3,7,8,9,10) AND (@hidden=1 OR ISNULL(d.GizliBelge,0)=0)
  AND (@project=0 OR d.ProjeId=@project) AND {await scope.Where("BelgeDetaylari", "d", ct, false)}
  AND (@categories=N'[]' OR m.Kategorikodu IN(SELECT [value] FROM OPENJSON(@categories)))
  AND (@warehouses=N'[]' OR d.AmbarKodu IN(SELECT [value] FROM OPENJSON(@warehouses)))
GROUP BY MONTH(d.Tarih)
""", settings.CommandTimeoutSeconds, ct, args);
        // A month without sales is a month of zeros; the month's manual adjustment adds to its sales.
        return new([.. projects.Select(r => new IncomeProject(Convert.ToInt32(r["Id"]), Convert.ToString(r["Kodu"]) ?? "", Convert.ToString(r["Adi"]) ?? ""))],
            [.. Enumerable.Range(1, 12).Select(month => months.FirstOrDefault(r => Convert.ToInt32(r["Ay"]) == month) is { } r
                ? new IncomeMonth(month, Convert.ToDecimal(r["Sales"] ?? 0m) + Adjustment(month), Convert.ToDecimal(r["Returns"] ?? 0m), Convert.ToDecimal(r["Cost"] ?? 0m))
                : new IncomeMonth(month, Adjustment(month), 0, 0))]);
        // Adjustments are indexed by month − 1, and months past the array's end get zero. With
        // three entries, only January to March are adjusted, including months before FromMonth
        // that have no rows.
        decimal Adjustment(int month) => filter.Adjustments.Length >= month ? filter.Adjustments[month - 1] : 0;
    }
}
