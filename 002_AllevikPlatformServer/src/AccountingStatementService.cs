/*
 * Validates a period balance sheet print, checks the read right and the hidden-document right
 * through the accounting context, then reads the voucher lines of the date range and folds them
 * into one row per main account. Demand runs only the checks and returns the user's customer
 * access. Read repeats the same checks itself, so neither call depends on the other. Account names
 * come from a second query, for three-character codes only.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The period balance sheet (Bilanço, module 11 type 7, program 13-3-6): the balance sheet accounts'
/// (classes 1–5) balances over the print's date range, by main account (the code's first three
/// characters), a debit balance under Aktif and a credit balance under Pasif.
/// </summary>
internal sealed class AccountingStatementService(FormMenu menu, ErpDatabaseSettings settings, AccountingVoucherService accounting)
{
    /// <summary>
    /// The program whose read right both Demand and Read require.
    /// </summary>
    internal const string Program = "13-3-6";

    /// <summary>
    /// The order and types of the single table's columns; each row dictionary Read builds uses
    /// these four keys.
    /// </summary>
    internal static readonly ReportDataColumn[] Columns = [new("Kod", "string"), new("Adi", "string"), new("Aktif", "decimal"), new("Pasif", "decimal")];

    /// <summary>Only the date range and the document view filter this print.</summary>
    internal static void Validate(ReportPrintFilter input)
    {
        // Every filter this print does not apply must be empty, so a request narrowed by customer,
        // material or project is refused rather than given an unnarrowed sheet; null arrays pass
        // like empty ones.
        if (input.Module != 11 || input.Type != 7 || input.DocumentId != 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 }
            || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.From is null || input.To is null)
            throw new ArgumentException("Bilanço için tarih aralığı ve belge görünümü seçin.");
    }

    internal async Task<CustomerAccess> Demand(ReportPrintFilter input, CancellationToken ct)
    {
        Validate(input);
        var context = await accounting.Context(Program, "Oku", ct);
        // Asking for the hidden view without the hidden right is denied before any data is read.
        if (input.Visibility == "hidden" && !context.CanHidden) throw new ErpAccessDeniedException();
        return context.Bank.Access;
    }

    /// <summary>
    /// A voucher line the user may not see (department or hidden document) fails the whole print
    /// rather than leaving it out of the totals.
    /// </summary>
    internal async Task<ReportDataSnapshot> Read(ReportPrintFilter input, CancellationToken ct)
    {
        Validate(input);
        var context = await accounting.Context(Program, "Oku", ct);
        if (input.Visibility == "hidden" && !context.CanHidden) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The voucher header is a LEFT JOIN, so a line without a header counts as not hidden under
        // the normal view and is left out of the hidden view. The upper bound is
        // ReportPrintRules.End of the To date, compared inclusively.
        var lines = await SqlRowReader.Read(c, null,
            "SELECT p.Kod,d.Borc,d.Alacak,d.BolumKodu,d.GizliBelge,f.BolumKodu HeaderDepartment,f.GizliBelge HeaderHidden FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu LEFT JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu " +
            "WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<=@until AND LEFT(p.Kod,1) IN(N'1',N'2',N'3',N'4',N'5') AND (@view=N'all' OR @view=N'normal' AND ISNULL(f.GizliBelge,0)=0 OR @view=N'hidden' AND f.GizliBelge=1)",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@from", input.From!.Value.ToDateTime(TimeOnly.MinValue)), ("@until", ReportPrintRules.End(input.To!.Value)), ("@view", input.Visibility));
        // Both the line's own department and hidden flag and the header's are checked. A null
        // header department becomes an empty string through Convert.ToString, so it passes only
        // with unrestricted access or an empty code in the list.
        if (lines.Any(r => !context.Visible(r) || !context.Department(r["HeaderDepartment"]) || (!context.CanHidden && r["HeaderHidden"] is true))) throw new ErpAccessDeniedException();
        // If a three-character code appears twice, the first row's name wins; a main account with
        // no such row gets an empty name.
        var names = (await SqlRowReader.Read(c, null, "SELECT Kod,Adi FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND LEN(Kod)=3", settings.CommandTimeoutSeconds, ct, ("@company", context.Company)))
            .GroupBy(r => Convert.ToString(r["Kod"]) ?? "").ToDictionary(g => g.Key, g => Convert.ToString(g.First()["Adi"]) ?? "");
        // Codes shorter than three characters group as they stand. Ordinal order puts "100" before
        // "102" and "12" before "120". Null amounts count as 0. For example, lines of 100.01 with
        // Borc 500 and Alacak 200 and of 100.02 with Alacak 400 give a balance of -100, so Aktif 0
        // and Pasif 100. A group that nets to 0 is dropped.
        var rows = lines.GroupBy(r => (Convert.ToString(r["Kod"]) ?? "") is { Length: >= 3 } code ? code[..3] : Convert.ToString(r["Kod"]) ?? "").OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (g.Key, Balance: g.Sum(r => Convert.ToDecimal(r["Borc"] ?? 0m) - Convert.ToDecimal(r["Alacak"] ?? 0m))))
            .Where(g => g.Balance != 0)
            .Select(g => new Dictionary<string, object?> { ["Kod"] = g.Key, ["Adi"] = names.GetValueOrDefault(g.Key, ""), ["Aktif"] = g.Balance > 0 ? g.Balance : 0m, ["Pasif"] = g.Balance < 0 ? -g.Balance : 0m })
            .ToArray();
        return new("NewDataSet", "Bilanco", "XtraReportPeriodBalanceWeb", [new ReportDataTable("Bilanco", Columns, rows)]);
    }
}
