namespace Allevik.Platform.Application;

public static class AccountingVoucherRules
{
    /// <summary>
    /// The accounting voucher types the voucher screen offers, by type number; 90 (Mahsup) is the
    /// preference's default.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> Types = new Dictionary<int, string>
    {
        [90] = "Mahsup Fişi", [91] = "Tahsil Fişi", [92] = "Tediye Fişi", [93] = "Açılış Fişi", [94] = "Kapanış Fişi"
    };
}

/// <summary>One line's amounts as the voucher editor sends them for a calculation.</summary>
public sealed record AccountingVoucherAmount(decimal Debit, decimal Credit);

/// <summary>Debit and credit totals of a voucher, and what still keeps it from balancing.</summary>
public sealed record AccountingVoucherTotals(decimal Debit, decimal Credit, decimal Difference, AccountingVoucherAmount? Selected);

public static class AccountingVoucherBalance
{
    /// <summary>
    /// Totals the lines. With a selected line, that line is given the amount that balances the
    /// voucher on the side that needs it. Example: lines debit 100, debit 50, credit 120 with the
    /// third selected: the others leave 150 open, so the third becomes credit 150.
    /// </summary>
    public static AccountingVoucherTotals Calculate(IReadOnlyList<AccountingVoucherAmount> lines, int? selected)
    {
        if (lines.Count > 5000 || lines.Any(l => l is null || l.Debit < 0 || l.Credit < 0)) throw new ArgumentException("Fiş satır tutarları geçersiz.");
        if (selected is { } s && (s < 0 || s >= lines.Count)) throw new ArgumentException("Seçili satır geçersiz.");
        decimal debit = lines.Sum(l => l.Debit), credit = lines.Sum(l => l.Credit);
        if (selected is not { } index) return new(debit, credit, debit - credit, null);
        // Without the selected line, the rest leaves this much open; the line takes it on the
        // lighter side.
        decimal rest = debit - lines[index].Debit - (credit - lines[index].Credit);
        var line = rest >= 0 ? new AccountingVoucherAmount(0, rest) : new AccountingVoucherAmount(-rest, 0);
        return new(debit - lines[index].Debit + line.Debit, credit - lines[index].Credit + line.Credit, 0, line);
    }
}
