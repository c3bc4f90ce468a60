/*
 * Turns return lines into postings, either one per positive line or converted to local amounts and
 * merged per currency, and computes the amount-weighted due date that the merged postings share.
 * In the merged mode, Postings calls AverageDue itself over the raw line amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

public sealed record QuickNoteReturnLine(int CurrencyId, decimal Amount, decimal ForeignAmount, decimal Rate, int? ProjectId, DateTime? DueDate);

public sealed record QuickNoteReturnPosting(int CurrencyId, decimal Amount, decimal ForeignAmount, decimal Rate, int? ProjectId, DateTime? DueDate);

public static class QuickNoteReturnRules
{
    /// <summary>
    /// Weights each line's days past date by its Amount, skipping lines with no due date or a
    /// non-positive Amount; if none remain, the plain date is returned. Example: 100 due in 10 days
    /// and 300 due in 30 days give (1000 + 9000) / 400 = 25 days, and a fractional result adds a
    /// time of day.
    /// </summary>
    public static DateTime AverageDue(DateTime date, IEnumerable<QuickNoteReturnLine> lines)
    {
        var due = lines.Where(l => l.Amount > 0 && l.DueDate is not null).ToArray();
        var total = due.Sum(l => l.Amount);
        return total <= 0 ? date.Date : date.Date.AddDays((double)(due.Sum(l => l.Amount * (decimal)(l.DueDate!.Value.Date - date.Date).TotalDays) / total));
    }

    public static QuickNoteReturnPosting[] Postings(DateTime date, IReadOnlyList<QuickNoteReturnLine> lines, bool detailed, IReadOnlyDictionary<int, string> codes, IReadOnlyDictionary<int, decimal> fallbackRates)
    {
        if (detailed)
            return lines.Where(l => l.Amount > 0).Select(l =>
            {
                var foreign = l.ForeignAmount <= 0 ? l.Amount : l.ForeignAmount;
                return new QuickNoteReturnPosting(l.CurrencyId, l.Amount, foreign, foreign == 0 ? 1 : l.Amount / foreign, l.ProjectId, l.DueDate);
            }).ToArray();
        var due = AverageDue(date, lines);
        var rows = new List<QuickNoteReturnPosting>();
        foreach (var line in lines)
        {
            var code = codes.GetValueOrDefault(line.CurrencyId, " ").Trim().ToUpperInvariant();
            var isTry = line.CurrencyId <= 1 || code is "" or "TRY" or "TL" or "YTL";
            var foreign = isTry ? line.Amount : line.ForeignAmount <= 0 ? line.Amount : line.ForeignAmount;
            // Local-currency lines use rate 1; others use the line's own positive rate, then a
            // positive fallback rate for that currency, then 1.
            var rate = isTry ? 1 : line.Rate > 0 ? line.Rate : fallbackRates.GetValueOrDefault(line.CurrencyId) > 0 ? fallbackRates[line.CurrencyId] : 1;
            var amount = isTry ? line.Amount : foreign * rate;
            if (amount > 0) rows.Add(new QuickNoteReturnPosting(line.CurrencyId, amount, foreign, rate, null, due));
        }
        // Each currency keeps the rate of its last line, drops the project and gets the shared
        // average due date.
        return rows.GroupBy(p => p.CurrencyId).Select(g => new QuickNoteReturnPosting(g.Key, g.Sum(p => p.Amount), g.Sum(p => p.ForeignAmount), g.Last().Rate, null, due)).ToArray();
    }
}
