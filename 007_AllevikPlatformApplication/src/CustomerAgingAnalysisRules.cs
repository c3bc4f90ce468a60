using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

/// <summary>
/// One aging column: day bands carry MinDays..MaxDays (inclusive), date bands From..Until (Until
/// exclusive). Field is the column name of the band in the report rows.
/// </summary>
public sealed record AgingBand(string Field, string Label, int? MinDays = null, int? MaxDays = null, DateTime? From = null, DateTime? Until = null);

public sealed record CustomerAgingAnalysisFilter(string Mode, string Status = "all", string CodeFrom = "", string CodeTo = "", int ProjectId = 0,
    int SalespersonId = 0, int CustomerId = 0, string TaxId = "", int[]? Usages = null, int[]? Sectors = null, bool Fifo = false);

public static class CustomerAgingAnalysisRules
{
    /// <summary>
    /// Modes starting with "transaction" age by movement date, the others by due date; "days" and
    /// "weeks" modes use day bands, "months" modes calendar months.
    /// </summary>
    public static readonly string[] Modes = ["due-days", "transaction-days", "due-weeks", "due-months", "transaction-months"];
    public static void Validate(CustomerAgingAnalysisFilter f)
    {
        if (f is null || !Modes.Contains(f.Mode)) throw new ArgumentException("Yaşlandırma modu geçersiz.");
        if (f.Status is not ("all" or "active" or "inactive")) throw new ArgumentException("Cari durumu geçersiz.");
        if (f.CodeFrom is null || f.CodeTo is null || f.TaxId is null || f.CodeFrom.Length > 100 || f.CodeTo.Length > 100 || f.TaxId.Length > 20) throw new ArgumentException("Cari kod aralığı veya vergi numarası geçersiz.");
        if (f.ProjectId < 0 || f.SalespersonId < 0 || f.CustomerId < 0 || (f.Usages?.Length ?? 0) > 100 || (f.Sectors?.Length ?? 0) > 100) throw new ArgumentException("Yaşlandırma filtreleri geçersiz.");
    }
    /// <summary>
    /// The bands run from the newest to the oldest. Due modes open with a band for movements not
    /// yet due.
    /// </summary>
    public static AgingBand[] Bands(string mode, DateTime today)
    {
        var bands = new List<AgingBand>();
        if (mode.EndsWith("months"))
        {
            var month = new DateTime(today.Year, today.Month, 1);
            bands.Add(new("future", "Gelecek", From: today.Date));
            bands.Add(new("m0", month.ToString("MM.yyyy"), From: month, Until: today.Date.AddDays(1)));
            for (var i = 1; i <= 5; i++) bands.Add(new("m" + i, month.AddMonths(-i).ToString("MM.yyyy"), From: month.AddMonths(-i), Until: month.AddMonths(1 - i)));
            bands.Add(new("older", "Daha Eski", Until: month.AddMonths(-5)));
            return bands.ToArray();
        }
        int step = mode.EndsWith("weeks") ? 7 : 30;
        if (mode.StartsWith("due")) bands.Add(new("future", "Vadesi Gelmemiş", -100000, -1));
        for (var i = 0; i < 4; i++) bands.Add(new($"d{i * step + (i == 0 ? 0 : 1)}_{(i + 1) * step}", $"{i * step + (i == 0 ? 0 : 1)}-{(i + 1) * step} Gün", i * step + (i == 0 ? 0 : 1), (i + 1) * step));
        bands.Add(new($"d{4 * step + 1}", $"{4 * step + 1}+ Gün", 4 * step + 1, 100000));
        return bands.ToArray();
    }
    /// <summary>
    /// Without FIFO the band debits stay as read. With FIFO the credits close the oldest debits
    /// first, so only a positive balance stays open, filling the newest bands first: balance 300
    /// over bands 200, 400 gives 200, 100.
    /// </summary>
    public static decimal[] Close(string mode, decimal balance, decimal[] amounts, bool fifo)
    {
        if (!fifo) return amounts.ToArray();
        var remaining = Math.Max(0, balance); var result = new decimal[amounts.Length];
        for (var i = 0; i < amounts.Length; i++) { result[i] = Math.Min(Math.Max(0, amounts[i]), remaining); remaining -= result[i]; }
        return result;
    }
}
