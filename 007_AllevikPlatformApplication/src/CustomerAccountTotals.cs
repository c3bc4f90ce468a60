namespace Allevik.Platform.Application;

/// <summary>
/// One month of a card's movements: the debit and credit sums of that month.
/// </summary>
public sealed record CustomerAccountBucket(int Month, decimal Debit, decimal Credit);
/// <summary>
/// A month row of the card's account totals, with the running balance up to that month.
/// </summary>
public sealed record CustomerAccountMonth(int Month, decimal Debit, decimal Credit, decimal Balance);
/// <summary>
/// The card's account totals of one year by month; Years lists the years that hold movements.
/// </summary>
public sealed record CustomerAccountTotals(int Year, int CurrentYear, IReadOnlyList<CustomerAccountMonth> Months, decimal Debit, decimal Credit, decimal Balance)
{
    public IReadOnlyList<int> Years { get; init; } = Array.Empty<int>();
}

public static class CustomerAccountTotalsRules
{
    /// <summary>
    /// A year must lie between 1900 and the current period; later years are refused.
    /// </summary>
    public static void ValidateYear(int year, int current)
    {
        if (year < 1900 || year > current) throw new CardRuleException("Yıl seçimi geçersiz.", 400);
    }
    /// <summary>
    /// Twelve month rows, months without movements as zero; the balance runs debit minus credit.
    /// </summary>
    public static CustomerAccountTotals Build(int year, int current, IEnumerable<CustomerAccountBucket> buckets)
    {
        var months = new List<CustomerAccountMonth>(12); var balance = 0m;
        for (var month = 1; month <= 12; month++)
        {
            var debit = buckets.Where(b => b.Month == month).Sum(b => b.Debit); var credit = buckets.Where(b => b.Month == month).Sum(b => b.Credit);
            balance += debit - credit; months.Add(new(month, debit, credit, balance));
        }
        return new(year, current, months, months.Sum(m => m.Debit), months.Sum(m => m.Credit), balance);
    }
}
