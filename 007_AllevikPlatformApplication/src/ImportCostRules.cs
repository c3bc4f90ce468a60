namespace Allevik.Platform.Application;

public static class ImportCostRules
{
    /// <summary>
    /// Missing bounds default to the first day of the current month and today. The range runs from
    /// midnight of From to midnight after To and may span at most one year.
    /// </summary>
    public static (DateTime, DateTime) Range(DateTime? from, DateTime? to, DateTime today)
    {
        var start = (from ?? new DateTime(today.Year, today.Month, 1)).Date;
        var end = (to ?? today).Date;
        if (start > end) throw new ArgumentException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
        if (end > start.AddYears(1)) throw new ArgumentException("Tarih aralığı en fazla bir yıl olabilir.");
        return (start, end.AddDays(1));
    }

    /// <summary>
    /// Shares the cost in proportion to the weights, rounded to 2 decimals; the rounding remainder
    /// goes to the heaviest line so the shares add up to the cost exactly. Example: 100 over
    /// weights 1, 1, 1 gives 33.34, 33.33, 33.33.
    /// </summary>
    public static decimal[] Distribute(decimal cost, IReadOnlyList<decimal> weights)
    {
        var total = weights.Sum();
        if (weights.Count == 0 || total <= 0 || weights.Any(w => w < 0)) throw new ArgumentException("Masraf dağıtılacak tutar veya miktar bulunamadı.");
        var shares = weights.Select(w => Math.Round(cost * w / total, 2, MidpointRounding.AwayFromZero)).ToArray();
        var heaviest = Enumerable.Range(0, weights.Count).OrderByDescending(i => weights[i]).ThenBy(i => i).First();
        shares[heaviest] += cost - shares.Sum();
        return shares;
    }
}
