/*
 * Turns Lantek part and sheet figures into proposal lines, and a day count into a due date. Piece
 * and Operation each build one line and throw a 409 CardRuleException when weights they need are
 * null. Merge folds lines that share a grouping key. LantekNewTermRules adds parsed days to a
 * basis date.
 */
namespace Allevik.Platform.Application;

public sealed record LantekNewProposalLine(
    string Description,
    decimal Quantity,
    decimal? Count,
    decimal Kg,
    decimal? NetKg,
    decimal? Thickness,
    string? Grade,
    decimal? Minutes,
    decimal Length,
    decimal Width,
    string Operation,
    string Unit = "Kg");

public static class LantekNewProposalRules
{
    public static LantekNewProposalLine Piece(
        string name,
        decimal? gross,
        decimal? count,
        decimal? net,
        decimal? thickness,
        string? grade,
        decimal? seconds,
        decimal length,
        decimal width,
        string? operation)
    {
        const int secondsPerMinute = 60;
        if (gross is null) throw new CardRuleException("Lantek parçasının brüt ağırlığı hesaplanamadı. Kullanım oranını ve parça verisini kontrol edin.", 409, null);
        // Seconds become minutes, and null seconds stays null. The gross weight fills both
        // Quantity and Kg.
        return new(name, gross.Value, count, gross.Value, net, thickness, grade, seconds / secondsPerMinute, length, width, operation!);
    }

    public static LantekNewProposalLine Operation(
        string job,
        string? grade,
        decimal thickness,
        string operation,
        decimal? gross,
        decimal? count,
        decimal sheetGross,
        decimal sheetNet,
        decimal sheetHours,
        decimal length,
        decimal width)
    {
        if (gross is null || count is null) throw new CardRuleException("Lantek operasyonunun ağırlık/adet toplamı hesaplanamadı. Parça verisini kontrol edin.", 409, null);

        const decimal hundred = 100m;
        const decimal minutesPerHour = 60m;

        var opRatio = hundred;
        // This is the part's share of the sheet in percent. For example, gross 25 of sheetGross
        // 100 gives 25, so sheetNet 80 yields NetKg 20 and sheetHours 2 yields 2/100*25*60 = 30
        // minutes. A zero sheetGross throws DivideByZeroException, which leaves the ratio at 100.
        try { opRatio = gross.Value / sheetGross * hundred; }
        catch (System.ArithmeticException) { }
        return new(thickness.ToString("N1", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " MM  " + grade + " " + operation + " - " + job, gross.Value, count.Value, gross.Value, sheetNet / hundred * opRatio, thickness, grade, sheetHours / hundred * opRatio * minutesPerHour, length, width, operation);
    }

    public static LantekNewProposalLine[] Merge(IEnumerable<LantekNewProposalLine> lines)
        => lines.GroupBy(r => new { r.Thickness, r.Operation, r.Grade, r.Description, r.Unit })
            .Select(g => new LantekNewProposalLine(g.Key.Description, g.Sum(r => r.Kg), g.Sum(r => r.Count), g.Sum(r => r.Kg), g.Sum(r => r.NetKg), g.Key.Thickness, g.Key.Grade, g.Sum(r => r.Minutes), g.Max(r => r.Length), g.Max(r => r.Width), g.Key.Operation, g.Key.Unit))
            .ToArray();
}

public static class LantekNewTermRules
{
    public static DateTime Calculate(string days, DateTime basis, DateTime now)
    {
        // An empty value means one month after the basis.
        if (days == "") return basis.AddMonths(1);
        double value;
        try { value = Convert.ToDouble(days, System.Globalization.CultureInfo.GetCultureInfo("tr-TR")); }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            throw new ArgumentException("Termin süresi için geçerli bir gün değeri girin.");
        }

        DateTime Add(DateTime start)
        {
            var milliseconds = value * 86_400_000.0;
            if (!double.IsFinite(milliseconds) || milliseconds <= -315_537_897_600_000.0 || milliseconds >= 315_537_897_600_000.0)
            {
                throw new ArgumentOutOfRangeException(nameof(days));
            }
            // Days become milliseconds, rounded half away from zero, at 10,000 ticks each. For
            // example, "1,5" gives 129,600,000 ms.
            return start.AddTicks((long)(milliseconds + (value >= 0 ? .5 : -.5)) * 10_000);
        }

        // AddTicks also reports an out-of-range result as an ArgumentException. Such a failure
        // from the basis is retried from now before the final error.
        try { return Add(basis); }
        catch (ArgumentException)
        {
            try { return Add(now); }
            catch (ArgumentException) { throw new ArgumentException("Termin süresi tarih aralığını aşıyor."); }
        }
    }
}
