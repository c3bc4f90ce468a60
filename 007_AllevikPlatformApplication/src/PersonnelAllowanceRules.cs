namespace Allevik.Platform.Application;

/// <summary>
/// Travel allowances (harcırah) of a person's month for the payroll: a day's allowance is tax-free
/// up to the daily limit, the rest is taxable. Movement rows carry Tutar (amount paid) and
/// GunSayisi (days, one when the table has no such column); scale rows carry the daily Tutar.
/// </summary>
public static class PersonnelAllowanceRules
{
    /// <summary>
    /// The highest daily amount of the year's scale, the rate the exemption follows; without a card
    /// or a positive amount, the fallback.
    /// </summary>
    public static decimal Daily(IReadOnlyDictionary<string, object?>? card, IEnumerable<IReadOnlyDictionary<string, object?>> scales, decimal fallback)
    {
        var daily = card is null ? 0 : scales.Select(s => Money(s, "Tutar")).DefaultIfEmpty(0).Max();
        return daily > 0 ? daily : fallback;
    }

    /// <summary>
    /// Eksi is the tax-free part (taken off the taxable base), Fazla the part above the limit and
    /// Ucretli all that is paid. Without limited (or with no positive limit) everything is tax-free.
    /// Example: 3 days, 1000 paid, limit 300 gives (900, 100, 1000).
    /// </summary>
    public static (decimal Eksi, decimal Fazla, decimal Ucretli) Totals(IEnumerable<IReadOnlyDictionary<string, object?>> rows, decimal daily, bool limited, IReadOnlySet<string> columns)
    {
        decimal free = 0, over = 0, paid = 0;
        foreach (var row in rows)
        {
            var amount = Money(row, "Tutar");
            var exempt = limited && daily > 0 ? Math.Min(amount, (columns.Contains("GunSayisi") ? Money(row, "GunSayisi") : 1) * daily) : amount;
            free += exempt;
            over += amount - exempt;
            paid += amount;
        }
        return (free, over, paid);
    }

    /// <summary>
    /// A missing or null value counts as 0.
    /// </summary>
    private static decimal Money(IReadOnlyDictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is { } value ? Convert.ToDecimal(value) : 0;
}
