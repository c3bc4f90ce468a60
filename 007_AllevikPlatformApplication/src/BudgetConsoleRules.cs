/*
 * Turns budget target parts into report rows. Parts are grouped, and each group's target periods
 * are merged into continuous date ranges. Sales for each range come from the caller's read
 * delegate and are summed. The part's measure then picks which sales figure counts as realization.
 * Rows come back sorted under Turkish culture, case-insensitively.
 */
using System.Globalization;

namespace Allevik.Platform.Application;

public static class BudgetConsoleRules
{
    /// <summary>
    /// Clamps the optional card dates to the window and makes salesTo the last millisecond of the
    /// end day. The outputs are set even when the result is false. Example: start null, end 10 Mar,
    /// window 1–31 Mar gives 1 Mar 00:00 to 10 Mar 23:59:59.999, and true.
    /// </summary>
    public static bool Intersect(DateTime? start, DateTime? end,
        DateTime from, DateTime to, out DateTime salesFrom, out DateTime salesTo)
    {
        DateTime partFrom = (start ?? from).Date, partTo = (end ?? to).Date;
        salesFrom = partFrom > from.Date ? partFrom : from.Date;
        DateTime endDate = partTo < to.Date ? partTo : to.Date;
        salesTo = endDate.AddDays(1).AddMilliseconds(-1);
        return partFrom <= to.Date && partTo >= from.Date;
    }

    /// <summary>
    /// Matching is exact and ordinal; any other string, including empty, yields Net.
    /// </summary>
    public static decimal Measure(string measure, Sales sales) => measure switch
    {
        "Brüt TL" => sales.Gross,
        "Adet" => sales.Quantity,
        "Koli" => sales.Boxes,
        "Kg" => sales.Kg,
        "Nokta" => sales.Points,
        "Genel TL" => sales.Total,
        _ => sales.Net
    };

    public static async Task<List<Row>> Build(IEnumerable<Part> parts, Func<Part, DateTime, DateTime, Task<Sales>> read,
        CancellationToken ct = default)
    {
        List<Row> result = new();
        CultureInfo culture = CultureInfo.GetCultureInfo("tr-TR");
        // Parts with a positive Key group by that key, and the rest group by their trimmed code.
        // Because the comparer ignores case, codes differing only in case fall into one group.
        foreach (IGrouping<string, Part> group in parts.GroupBy(p => $"{p.Customer}|{(p.Key > 0 ? p.Key.ToString(CultureInfo.InvariantCulture) : p.Code.Trim())}|{p.Representative.Trim()}|{p.ProductGroup.Trim()}|{p.Measure.Trim()}",
            StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            List<Part> list = group.ToList();
            Part first = list[0];
            decimal target = list.Sum(p => p.Target);
            // Gives the target-weighted commission: targets 100 and 300 at rates 2 and 4 give
            // (200+1200)/400 = 3.5. It falls back to a plain average when the targets sum to zero.
            decimal rate = target != 0 ? list.Sum(p => p.Target * p.Commission) / target : list.Average(p => p.Commission);
            Part source = list.FirstOrDefault(p => p.Key > 0) ?? first;
            Sales sales = new();
            // Sales are read only when some part in the group has a positive Key; otherwise every
            // sales figure stays zero.
            if (source.Key > 0)
            {
                Part[] ordered = list.OrderBy(p => p.From).ToArray();
                DateTime from = ordered[0].From, to = ordered[0].To;
                for (int i = 1; i < ordered.Length; i++)
                {
                    // Periods that overlap or start at most one day after the current end join one
                    // range. So 1–15 Mar and 16–31 Mar cause a single read.
                    if (ordered[i].From <= to.AddDays(1))
                    {
                        if (ordered[i].To > to) to = ordered[i].To;
                    }
                    else
                    {
                        // A gap closes the current range, so each merged range is read once, one
                        // await at a time.
                        sales += await read(source, from, to);
                        from = ordered[i].From;
                        to = ordered[i].To;
                    }
                }
                sales += await read(source, from, to);
            }
            decimal realization = Measure(first.Measure, sales);
            // Percent rounded to two places, away from zero: 750 against 1000 gives 75.00.
            decimal realizationRate = target == 0 ? 0 : Math.Round(realization / target * 100, 2, MidpointRounding.AwayFromZero);
            DateTime[] startDates = list.Where(p => p.CardFrom.HasValue).Select(p => p.CardFrom!.Value).ToArray();
            DateTime[] endDates = list.Where(p => p.CardTo.HasValue).Select(p => p.CardTo!.Value).ToArray();
            // The bonus is realization times rate over 100, and the remaining amount goes negative
            // when sales exceed target. Card dates span the earliest start to the latest end, or
            // null when no part has them.
            result.Add(new Row(first.Customer ? "Cari Hedef" : "Ürün Hedef", first.Name, first.Measure,
                target, realization, realizationRate, target - realization, rate,
                Math.Round(realization * rate / 100, 2, MidpointRounding.AwayFromZero),
                sales.Net, sales.Gross, sales.Quantity, sales.Kg, sales.Boxes, sales.Total,
                sales.Products, sales.Points,
                string.Join(", ", list.Select(p => p.TargetName.Trim()).Where(s => s.Length > 0).Distinct()),
                first.ProductGroup, first.Representative, first.Customer ? first.Code : string.Empty,
                startDates.Length == 0 ? null : startDates.Min(),
                endDates.Length == 0 ? null : endDates.Max()));
        }
        return result.OrderBy(r => r.HedefTuru, StringComparer.Create(culture, true))
            .ThenBy(r => r.UrunGrubu, StringComparer.Create(culture, true))
            .ThenBy(r => r.HedefAd, StringComparer.Create(culture, true))
            .ThenBy(r => r.SatisTemsilcisi, StringComparer.Create(culture, true)).ToList();
    }

    public sealed record Part(bool Customer, int Key, string Code, string Name, string Representative, string TargetName,
        string ProductGroup, string Measure, decimal Target, decimal Commission, DateTime From, DateTime To,
        DateTime? CardFrom, DateTime? CardTo);

    public sealed record Sales(decimal Net = 0, decimal Gross = 0, decimal Quantity = 0, decimal Kg = 0, decimal Boxes = 0,
        decimal Total = 0, int Products = 0, int Points = 0)
    {
        /// <summary>
        /// Every field adds up, so Products and Points become sums across the reads.
        /// </summary>
        public static Sales operator +(Sales a, Sales b) => new(a.Net + b.Net, a.Gross + b.Gross, a.Quantity + b.Quantity,
            a.Kg + b.Kg, a.Boxes + b.Boxes, a.Total + b.Total, a.Products + b.Products, a.Points + b.Points);
    }

    public sealed record Row(string HedefTuru, string HedefAd, string HedefOlcu, decimal Hedef, decimal Satis,
        decimal Realize, decimal Kalan, decimal PrimOran, decimal PrimTutar, decimal NetSatis, decimal BrutSatis,
        decimal MiktarAnaBrm, decimal Kg, decimal Koli, decimal GenelTutar, int UrunCesidi, int NoktaSayisi,
        string HedefAdi, string UrunGrubu, string SatisTemsilcisi, string CariKodu,
        DateTime? TarihBas, DateTime? TarihBit);
}
