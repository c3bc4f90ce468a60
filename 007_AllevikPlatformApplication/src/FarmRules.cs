/*
 * Holds farm bookkeeping rules: mode-to-program code lookup, line and per-animal cost sums, a
 * weighted feed unit cost from material movements, and spreading a period's cost over animals by
 * days held. It also builds padded ear tag numbers. Every method is static and works only on its
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace Allevik.Platform.Application;
public static class FarmRules
{
    public static readonly string[] Types = ["Bilinmiyor", "Taze", "Tohumlamaya Aç", "Tohumlandı", "Gebe", "Diğer"];
    public static string Program(string mode) => mode switch { "species" => "35-1-001", "animals" => "35-1-002", "feed" => "35-2-001", _ => throw new ArgumentException("Çiftlik modu geçersiz.") };
    public static decimal LineTotal(decimal quantity, decimal price) => quantity * price;
    public static decimal AnimalTotal(decimal purchase, decimal taxes, decimal feed, decimal veterinarian, decimal other) => purchase + taxes + feed + veterinarian + other;
    /// <summary>
    /// Net stock minus ten units is skipped first, taken from the newest receipts. The next ten
    /// units are then priced at each receipt's unit cost. Example: net stock 25 skips 15 units, so
    /// with receipts of 12 and then 8 (newest first), 5 units come from the 8-unit receipt and 5
    /// from the next one. The result is 0 when no units are used.
    /// </summary>
    public static decimal FeedCost(IEnumerable<MaterialCostMovement> source) { MaterialCostMovement[] rows = [.. source]; decimal inventory = Math.Max(0, rows.Sum(r => (r.Quantity ?? 0) * r.Direction) - 10), wanted = 10, cost = 0, used = 0; foreach (MaterialCostMovement r in rows.Where(r => r.Direction == 1).OrderByDescending(r => r.Date)) { decimal q = r.Quantity ?? 0; if (inventory > 0) { if (q > inventory) { q -= inventory; inventory = 0; } else { inventory -= q; q = 0; } } if (inventory != 0 || q <= 0 || wanted <= 0) continue; decimal u = Math.Min(q, wanted); cost += MaterialMovementCalculations.UnitCost(r) * u; used += u; wanted -= u; } return used == 0 ? 0 : cost / used; }
    /// <summary>
    /// Each animal's days are clipped to the period: from the later of purchase and start, to the
    /// status date when status is not 1 and that date falls before end. Animals with no positive
    /// days are dropped. For example, a total of 300 over 10 and 20 days gives 100 and 200.
    /// </summary>
    public static FarmAllocation[] Allocate(DateTime start, DateTime end, decimal total, IEnumerable<FarmAnimalPeriod> animals) { FarmAllocation[] rows = [.. animals.Select(a => { DateTime first = (a.Purchase ?? DateTime.MinValue) > start ? a.Purchase ?? DateTime.MinValue : start; DateTime last = a.Status != 1 && (a.StatusDate ?? DateTime.MinValue) < end ? a.StatusDate ?? DateTime.MinValue : end; return new FarmAllocation(a.Id, first, last, (decimal)(last - first).TotalDays, 0); }).Where(a => a.Days > 0)]; decimal all = rows.Sum(a => a.Days), daily = all > 0 ? total / all : 0; return [.. rows.Select(a => a with { Amount = a.Days * daily })]; }
    /// <summary>
    /// A numeric start gets index added, and overflow throws. Otherwise start is used unchanged.
    /// Zeros fill the gap up to length, so "TR", "35", "100", index 2, length 10 gives
    /// "TR35000102".
    /// </summary>
    public static string EarTag(string country, string province, string start, int index, int length) { if (string.IsNullOrEmpty(start)) throw new ArgumentException("Başlangıç Küpe Numarası Girilmelidir!"); string number = start; if (int.TryParse(start, out int parsed)) number = checked(parsed + index).ToString(CultureInfo.InvariantCulture); return country + province + new string('0', Math.Max(0, length - country.Length - province.Length - number.Length)) + number; }
}
