/*
 * Validates mobile collection transfer requests and provides arithmetic helpers for the transfer:
 * a weighted average due date and a decimal conversion of raw amounts.
 */
namespace Allevik.Platform.Application;

public sealed record MobileTransferRow(int Id, string Version);
public sealed record MobileCollectionTransfer(string Scope, MobileTransferRow[] Rows, string DefaultCash, string DefaultPos, bool GroupReceipts = true, DateTime? SpecialDate = null, bool CalculateCustomerDue = false);

public static class MobileCollectionRules
{
    public static void Validate(MobileCollectionTransfer input)
    {
        // Requires 1 to 500 non-null rows, each with a positive id and a non-empty version, and no
        // id twice.
        if (input.Rows == null || input.Rows.Length is 0 or > 500 || input.Rows.Any(r => r == null || r.Id <= 0 || string.IsNullOrEmpty(r.Version)) || input.Rows.Select(r => r.Id).Distinct().Count() != input.Rows.Length)
            throw new ArgumentException("Aktarılacak tahsilatları seçin.");
        // The special date is optional; when given, its year must fall from 1753 to 9998.
        if (input.SpecialDate is { } d && (d.Year < 1753 || d.Year >= 9999))
            throw new ArgumentException("Özel tarih geçersiz.");
    }
    // The date weighted by each line's remaining amount.
    public static DateTime AverageDue(DateTime date, IEnumerable<(DateTime? Due, decimal Remaining)> lines)
    {
        decimal sum = 0, days = 0;
        // Lines without a due date count as zero days; e.g. due +10 days on 100 and +40 days on
        // 300 give 13000 / 400 = 32.5 days.
        foreach (var l in lines.Where(l => l.Remaining > 0)) { sum += l.Remaining; days += (decimal)((l.Due ?? date).Date - date.Date).TotalDays * l.Remaining; }
        if (sum == 0) return date.Date;
        // Fractional days add a time of day; a result outside the DateTime range falls back to the
        // date.
        try { return date.Date.AddDays((double)(days / sum)); } catch (ArgumentOutOfRangeException) { return date.Date; }
    }
    /// <summary>
    /// Null becomes 0, and the value passes through double, so double precision applies.
    /// </summary>
    public static decimal CashAmount(object amount) => Convert.ToDecimal(Convert.ToDouble(amount ?? 0));
}
