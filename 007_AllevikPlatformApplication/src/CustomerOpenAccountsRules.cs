namespace Allevik.Platform.Application;

/// <summary>The open (unclosed) customer accounts prints of module 2 and their modes.</summary>
public static class CustomerOpenAccountsRules
{
    /// <summary>Type 5 lists the debtors to collect from, 6 the creditors to pay, 11 the detailed payments.</summary>
    public static string Mode(int type) => type switch
    {
        5 => "receivables",
        6 => "payables",
        11 => "payment-details",
        _ => throw new ArgumentException("Kapanmamış hesaplar rapor türü geçersiz.")
    };

    /// <summary>
    /// The print's open-accounts filter: only on module 2 types 5, 6 and 11, with the mode of its
    /// type; a print without one gets that mode.
    /// </summary>
    public static CustomerOpenAccountsFilter FromPrint(ReportPrintFilter input)
    {
        if (input.Module != 2) throw new ArgumentException("Kapanmamış hesaplar filtresi bu raporda kullanılamaz.");
        var mode = Mode(input.Type);
        if (input.OpenAccounts is { } filter && filter.Mode != mode) throw new ArgumentException("Kapanmamış hesaplar rapor modu geçersiz.");
        return input.OpenAccounts ?? new CustomerOpenAccountsFilter(mode);
    }
}
