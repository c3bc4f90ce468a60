/*
 * Turns a generic print filter into a customer statement filter, builds block status labels, and
 * flattens statement items into dictionaries for the report. Each detail row is the item's stored
 * fields overlaid with the statement columns.
 */
using Allevik.Platform.Contracts;
namespace Allevik.Platform.Application;

public static class CustomerStatementReportRules
{
    public static CustomerStatementFilter Filter(ReportPrintFilter input)
    {
        ReportPrintRules.Validate(input);
        // Only module 2, type 1 is accepted, with no document id and no cash, material or project
        // ids.
        if (input.Module != 2 || input.Type != 1 || input.DocumentId != 0 || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 }) throw new ArgumentException("Cari ekstresi için tek cari ve desteklenen ekstre filtrelerini seçin.");
        // From.Value and To.Value throw InvalidOperationException if either date is null.
        var filter = new CustomerStatementFilter(input.CustomerId, input.From!.Value, input.To!.Value, input.Visibility, input.Departments);
        CustomerStatementRules.Validate(filter);
        return filter;
    }
    /// <summary>
    /// A label is produced only when enabled, for module 3 and types 21–24. Otherwise the result is
    /// an empty string. A null status comes first, then the blocked flag or status 1, then status
    /// 2, and any other status gets the last label.
    /// </summary>
    public static string Blocked(bool enabled, int module, int type, int? status, bool blocked) => enabled && module == 3 && type >= 21 && type <= 24 ? (status is null ? "Kontrol Edilmedi" : (blocked || status == 1) ? "Bloke" : status == 2 ? "Serbest" : "Kontrol Edildi") : "";
    public static List<Dictionary<string, object?>> Details(CustomerStatementResult result, IReadOnlyDictionary<int, Dictionary<string, object?>> fields)
    {
        var details = new List<Dictionary<string, object?>>();
        foreach (var item in result.Items)
        {
            // Non-opening rows copy their field set case-insensitively, so the assignments below
            // replace keys of any casing. A missing Id throws. Opening rows start empty.
            var detail = item.Opening ? new() : new Dictionary<string, object?>(fields[item.Id], StringComparer.OrdinalIgnoreCase);
            detail["Tarih"] = item.Date; detail["Fisno"] = item.Number; detail["Tur"] = item.Type; detail["Aciklama"] = item.Description; detail["Borc"] = item.Debit; detail["Alacak"] = item.Credit; detail["Bakiye"] = item.Balance; detail["DovizTuruYazi"] = item.Currency; detail["DovizBorc"] = item.CurrencyDebit; detail["DovizAlacak"] = item.CurrencyCredit; detail["DovizBakiye"] = item.CurrencyBalance;
            // The opening row borrows Vade from the first real item's fields, or uses its own date
            // when there is no real item. Only real rows get the report-currency columns.
            if (item.Opening) { detail["Vade"] = result.Items.FirstOrDefault(r => !r.Opening) is { } real ? fields[real.Id].GetValueOrDefault("Vade") : item.Date; detail["DovizTutar"] = 0m; } else { detail["RaporDovizBorc"] = item.ReportDebit; detail["RaporDovizAlacak"] = item.ReportCredit; detail["RaporDovizBakiye"] = item.ReportBalance; }
            details.Add(detail);
        }
        return details;
    }
}
