namespace Allevik.Platform.Application;

/// <summary>
/// The accounting transfer listing to print: its transfer mode and the hidden-document choice
/// (2 lists hidden documents).
/// </summary>
public sealed record AccountingTransferFilter(string Mode, int Hidden = 0);
/// <summary>
/// The customer open-accounts report to print, by its mode.
/// </summary>
public sealed record CustomerOpenAccountsFilter(string Mode);
/// <summary>
/// The finance status report carries no options of its own; the print filter's dates and scope
/// apply.
/// </summary>
public sealed record FinanceStatusFilter;
/// <summary>
/// The classic material stock menu report, narrowed to departments (null for all).
/// </summary>
public sealed record MaterialStockMenuFilter(string[]? Departments = null)
{
    /// <summary>
    /// At most 500 departments, each non-blank and at most 100 characters.
    /// </summary>
    public void Validate()
    {
        if (Departments is { } departments && (departments.Length > 500 || departments.Any(d => string.IsNullOrWhiteSpace(d) || d.Length > 100)))
            throw new ArgumentException("Malzeme raporu bölüm seçimi geçersiz.");
    }
}
