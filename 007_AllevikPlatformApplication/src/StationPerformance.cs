/*
 * Builds a performance report for one station shift. It compares the shift's sales and collections
 * with the latest shift on the previous calendar day, and with the other shifts in the same
 * Sunday-to-Saturday week and calendar month. Calculate finds the shift and gets the date bounds
 * from Window. It rejects shifts without totals through RequirePerformanceData and sums each group
 * with a local helper.
 */
namespace Allevik.Platform.Application;
public sealed record StationPerformanceReport(int Id, DateTime Date, int? PreviousId, StationPerformancePeriod Current, StationPerformancePeriod Previous, StationPerformanceChange Change, StationPerformancePeriod Week, StationPerformancePeriod Month);
public sealed record StationPerformanceWindow(DateTime PreviousDay, DateTime WeekStart, DateTime WeekEnd, DateTime MonthStart, DateTime MonthEnd);

public static class StationPerformance
{
    public static StationPerformanceWindow Window(DateTime opening)
    {
        var day = opening.Date;
        // DayOfWeek counts Sunday as 0, so weeks run Sunday to Saturday; a Wednesday the 10th
        // gives a start on Sunday the 7th and an end on Saturday the 13th.
        var weekStart = day.AddDays(-(int)day.DayOfWeek);
        var monthStart = new DateTime(day.Year, day.Month, 1);
        // The month end is the first of the next month minus one day, so it lands on the 28th to
        // 31st as the month requires.
        return new(day.AddDays(-1), weekStart, weekStart.AddDays(6), monthStart, monthStart.AddMonths(1).AddDays(-1));
    }

    public static StationPerformanceReport Calculate(int id, IReadOnlyList<StationPerformanceShift> shifts)
    {
        // SingleOrDefault throws if two shifts share the id; no match raises the ArgumentException
        // instead.
        var row = shifts.SingleOrDefault(r => r.Id == id) ?? throw new ArgumentException("Vardiya bilgisi bulunamadı!");
        var window = Window(row.Opening);
        RequirePerformanceData(row);
        var current = row.Sales.Value;
        StationPerformancePeriod period(IEnumerable<StationPerformanceShift> source)
        {
            var items = source.ToArray();
            // An empty group yields null, so Previous, Week, Month and Change can be null in the
            // report despite their declared types.
            if (items.Length == 0) return null!;
            foreach (var item in items) RequirePerformanceData(item);
            var sales = items.Sum(r => r.Sales!.Value);
            var collections = items.Sum(r => r.Collections!.Value);
            // The last field compares this shift's sales with the group average: group sales 300
            // over 3 shifts give an average of 100, and current sales of 130 give 30.
            return new(items.Length, sales, collections, sales - collections, sales / items.Length, collections / items.Length, current - sales / items.Length);
        }
        var currentPeriod = period(new[] { row });
        // When several shifts opened on the previous day, the one with the latest opening time is
        // used.
        var previousRow = shifts.Where(r => r.Opening.Date == window.PreviousDay)
            .OrderByDescending(r => r.Opening).FirstOrDefault();
        var previous = previousRow is null ? null : period(new[] { previousRow });
        // Week and month groups leave out the current shift but include later shifts that fall
        // inside the same window.
        var week = period(shifts.Where(r => r.Id != id && r.Opening.Date >= window.WeekStart && r.Opening.Date <= window.WeekEnd));
        var month = period(shifts.Where(r => r.Id != id && r.Opening.Date >= window.MonthStart && r.Opening.Date <= window.MonthEnd));
        // Percentages fall back to 0 when the previous value is zero or negative; previous sales
        // 200 and current 250 give a change of 50 and 25 percent.
        var change = previous is null ? null : new StationPerformanceChange(currentPeriod.Sales - previous.Sales, previous.Sales > 0 ? (currentPeriod.Sales - previous.Sales) / previous.Sales * 100 : 0, currentPeriod.Collections - previous.Collections, previous.Collections > 0 ? (currentPeriod.Collections - previous.Collections) / previous.Collections * 100 : 0, currentPeriod.Difference - previous.Difference);
        return new(id, row.Opening.Date, previousRow?.Id, currentPeriod, previous!, change!, week, month);
    }
    internal static void RequirePerformanceData(StationPerformanceShift row)
    {
        if (!row.Sales.HasValue || !row.Collections.HasValue)
            throw new ArgumentException($"{row.Id} numaralı vardiyanın satış veya tahsilat toplamı boş. Kaynak performans hesabı tamamlanamıyor.");
    }
}
