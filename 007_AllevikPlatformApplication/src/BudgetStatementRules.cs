using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

/// <summary>
/// The service budget statement: the budget's document and free movements in date order with a
/// running balance.
/// </summary>
public static class BudgetStatementRules
{
    /// <summary>
    /// No ids keeps every row. Otherwise each id must name one of the rows, once; an unknown or
    /// repeated id is refused.
    /// </summary>
    public static List<Dictionary<string, object?>> Select(IReadOnlyList<Dictionary<string, object?>> rows, string key, int[]? ids)
    {
        if (ids is null) return rows.ToList();
        var selected = rows.Where(r => ids.Contains(Convert.ToInt32(r[key]))).ToList();
        if (selected.Count != ids.Length || ids.Distinct().Count() != ids.Length) throw new ArgumentException("Ekstre hareket seçimi geçersiz.");
        return selected;
    }

    /// <summary>
    /// Movements before from are carried into one "Devreden" line; movements after to are left out.
    /// With vat the document amounts are the VAT-included ones (KdvliBorc/KdvliAlacak). Free
    /// movements carry no VAT.
    /// </summary>
    public static List<Dictionary<string, object?>> Build(IEnumerable<Dictionary<string, object?>> documents, IEnumerable<Dictionary<string, object?>> free,
        DateOnly? from, DateOnly? to, bool vat)
    {
        if (from > to) throw new ArgumentException("Ekstre tarih aralığı geçersiz.");
        var lines = documents.Select(r => Line(r, "Belge", Amount(r, vat ? "KdvliBorc" : "Borc"), Amount(r, vat ? "KdvliAlacak" : "Alacak")))
            .Concat(free.Select(r => Line(r, "Serbest", Amount(r, "Borc"), Amount(r, "Alacak"))))
            .OrderBy(l => (DateTime?)l["Tarih"] ?? DateTime.MinValue).ToList();
        var items = new List<Dictionary<string, object?>>();
        decimal balance = 0;
        var carried = lines.Where(l => from is not null && l["Tarih"] is DateTime date && DateOnly.FromDateTime(date) < from).ToList();
        if (carried.Count > 0)
        {
            decimal debit = carried.Sum(l => (decimal)l["Borc"]!), credit = carried.Sum(l => (decimal)l["Alacak"]!);
            balance = debit - credit;
            items.Add(new Dictionary<string, object?> { ["Tarih"] = from!.Value.ToDateTime(TimeOnly.MinValue), ["Kaynak"] = "Devreden", ["Aciklama"] = "Devreden bakiye", ["Borc"] = debit, ["Alacak"] = credit, ["Bakiye"] = balance });
        }
        foreach (var line in lines.Except(carried).Where(l => to is null || l["Tarih"] is not DateTime date || DateOnly.FromDateTime(date) <= to))
        {
            balance += (decimal)line["Borc"]! - (decimal)line["Alacak"]!;
            line["Bakiye"] = balance;
            items.Add(line);
        }
        return items;
    }

    private static decimal Amount(IReadOnlyDictionary<string, object?> row, string name) => Convert.ToDecimal(row.GetValueOrDefault(name) ?? 0m);

    private static Dictionary<string, object?> Line(IReadOnlyDictionary<string, object?> row, string source, decimal debit, decimal credit) => new()
    {
        ["Tarih"] = row.GetValueOrDefault("Tarih"), ["Kaynak"] = source, ["No"] = row.GetValueOrDefault("No"), ["Aciklama"] = row.GetValueOrDefault("Aciklama"),
        ["CariKodu"] = row.GetValueOrDefault("CariKodu"), ["CariAdi"] = row.GetValueOrDefault("CariAdi"), ["Borc"] = debit, ["Alacak"] = credit
    };
}
