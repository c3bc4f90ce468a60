/*
 * Builds the finance status report for program 4-3-11. Validate rejects any filter other than
 * module 24, type 7, a date range and an optional customer. Print then reads the caller's customer
 * access, turns it into a scope predicate on the Cariler alias c, and sums each customer's
 * movements in the range. The result is one "Baslik" table shaped by Columns.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The finance status report (module 24, type 7): each customer's debit, credit and balance over the
/// date range, within the user's customer rights, grouped by customer group.
/// </summary>
internal sealed class FinanceFiveService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    internal const string Program = "4-3-11";
    internal static readonly ReportDataColumn[] Columns = [new("Grup", "string"), new("Kodu", "string"), new("Adi", "string"), new("Borc", "decimal"), new("Alacak", "decimal"), new("Bakiye", "decimal")];

    /// <summary>Only the dates and one optional customer narrow the report.</summary>
    internal static void Validate(ReportPrintFilter input)
    {
        // From equal to To is a one-day report and From after To fails. Visibility must be exactly
        // "all"; null or any other value is rejected too.
        if (input.Module != 24 || input.Type != 7 || input.From is null || input.To is null || input.From > input.To || input.DocumentId != 0 || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } ||
            input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.Visibility != "all")
            throw new ArgumentException("Finans durum raporunda yalnız tarih aralığı ve cari seçilebilir.");
    }

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        Validate(input);
        // Only the access part of the result is used; it feeds both the scope predicate and the
        // list parameters below.
        var (_, access) = await identities.ReadAccessAsync(menu, Program, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // No transaction is passed, so the scope read and the report query run as separate
        // statements on the same open connection.
        var where = await new SqlFinancialReportScope(c, null, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows).Where("Cariler", "c", ct);
        // The upper bound is the exclusive midnight after To, so the whole To day counts.
        (string, object?)[] args = [("@company", menu.SirketNo), ("@codes", SqlXmlList.Serialize(access.Codes)), ("@departments", SqlXmlList.Serialize(access.Departments)),
            ("@types", SqlXmlList.Serialize(access.HiddenTypes)), ("@from", input.From!.Value.ToDateTime(TimeOnly.MinValue)), ("@until", input.To!.Value.AddDays(1).ToDateTime(TimeOnly.MinValue)), ("@customer", input.CustomerId)];
        // The inner join leaves out customers with no movement in the range. Bakiye is Borc minus
        // Alacak, so 150 debit and 40 credit give 110. A @customer of 0 keeps every customer in
        // scope.
        var rows = await SqlRowReader.Read(c, null,
            SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types") + $"""
SELECT ISNULL(c.GrupKodu,N'') Grup,c.Kodu,c.Adi,SUM(ISNULL(h.Borc,0)) Borc,SUM(ISNULL(h.Alacak,0)) Alacak,SUM(ISNULL(h.Borc,0)-ISNULL(h.Alacak,0)) Bakiye
FROM dbo.Cariler c JOIN dbo.CariHareketleri h ON h.CariId=c.CariId AND h.SirketKodu=c.SirketKodu
WHERE {where} AND h.Tarih>=@from AND h.Tarih<@until AND (@customer=0 OR c.CariId=@customer)
GROUP BY c.GrupKodu,c.Kodu,c.Adi ORDER BY Grup,c.Kodu
""", settings.CommandTimeoutSeconds, ct, args);
        // The rows keep the SELECT's aliases, so they match the names in Columns.
        return new("FinansDurum", "Baslik", "XtraReportFinansDurumWeb", [new ReportDataTable("Baslik", Columns, rows)]);
    }
}
