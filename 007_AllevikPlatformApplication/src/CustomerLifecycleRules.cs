using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

public static class CustomerLifecycleRules
{
    /// <summary>
    /// The average days from recording a movement to its due date, over the movements that have
    /// both dates, rounded to 2 places; 0 when none has both. Recorded 1 March due 31 March and
    /// recorded 1 March due 10 March give (30+9)/2 = 19.5.
    /// </summary>
    public static decimal AverageDays(IEnumerable<(DateTime? Due, DateTime? Recorded)> rows)
    {
        var days = rows.Where(r => r.Due is not null && r.Recorded is not null).Select(r => (decimal)(r.Due!.Value.Date - r.Recorded!.Value.Date).TotalDays).ToList();
        return days.Count == 0 ? 0 : Math.Round(days.Average(), 2);
    }
}
