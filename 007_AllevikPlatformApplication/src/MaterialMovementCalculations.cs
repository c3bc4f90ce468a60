/*
 * Computes a material's stock balance, coverage and valuation from its cost movements. Cost and
 * UnitCost combine a movement's cost parts, and Calculate uses them after sorting movements by
 * date and id and filtering by a cutoff and an optional warehouse. The remaining stock is valued
 * by walking receipts from newest to oldest, and the reference cost is the larger of that average
 * and the latest entry's unit cost.
 */
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

public static class MaterialMovementCalculations
{
    /// <summary>
    /// Missing parts count as zero, and income is subtracted.
    /// </summary>
    public static decimal Cost(MaterialCostMovement r) =>
        (r.Net ?? 0m) +
        (r.WarehouseCost ?? 0m) +
        (r.Expense ?? 0m) +
        (r.ForeignCost ?? 0m) -
        (r.Income ?? 0m);

    /// <summary>
    /// Each part uses its stored per-unit value if present, otherwise its total divided by
    /// quantity; for example, Net 100, WarehouseCost 20 and quantity 10 give 10 + 2 = 12. A null or
    /// zero quantity gives 0.
    /// </summary>
    public static decimal UnitCost(MaterialCostMovement r) =>
        r.Quantity is { } quantity && quantity != 0m
            ? (r.Net ?? 0m) / quantity +
              (r.WarehouseUnitCost ?? (r.WarehouseCost ?? 0m) / quantity) +
              (r.ExpenseUnit ?? (r.Expense ?? 0m) / quantity) +
              (r.ForeignUnit ?? (r.ForeignCost ?? 0m) / quantity) -
              (r.IncomeUnit ?? (r.Income ?? 0m) / quantity)
            : 0m;

    public static MaterialStockSummary Calculate(IEnumerable<MaterialCostMovement> source, System.DateTime now, string warehouse = null)
    {
        // Sorting by Id after Date gives a fixed order to same-day movements. The unfiltered
        // history is also used for the entry lookup, which ignores the warehouse filter.
        var history = source.OrderBy(r => r.Date).ThenBy(r => r.Id).ToArray();
        var movements = history
            .Where(r => r.Date <= now && (string.IsNullOrEmpty(warehouse) || r.Warehouse == warehouse))
            .ToArray();
        var balance = movements.Sum(r => (r.Quantity ?? 0m) * r.Direction);
        var outputs = movements.Where(r => r.Direction < 0 && r.Type is 8 or 9 or 20 or 22 or 25)
            .Sum(r => r.Quantity ?? 0m);
        var firstReceipt = movements.FirstOrDefault(r => r.Direction > 0)?.Date ?? System.DateTime.MinValue;
        // With no receipt, the start is DateTime.MinValue, so days becomes very large and the
        // daily average near zero.
        var days = (decimal)(now - firstReceipt).TotalDays;
        var dailyAverage = days == 0 ? 0m : outputs / days;
        // This is the number of days the balance covers; for example, outputs of 100 over 20 days
        // give 5 a day, so a balance of 50 covers 10. With no outputs it falls back to 9999999.
        var runs = dailyAverage == 0 ? 9999999m : balance / dailyAverage;
        // This cutoff is the last second of now's day, so movements later on the same day count
        // toward stock but not toward the balance.
        var stockMovements = history
            .Where(r => r.Date <= now.Date.AddDays(1).AddSeconds(-1) && (string.IsNullOrEmpty(warehouse) || r.Warehouse == warehouse))
            .ToArray();
        var stock = stockMovements.Sum(r => (r.Quantity ?? 0m) * r.Direction);
        var remaining = stock;
        var fifoValue = 0m;
        // For example, stock 15 with two receipts of 10 takes the newest whole at Cost and 5 units
        // of the older one at UnitCost.
        foreach (var receipt in stockMovements.Where(r => r.Direction == 1).Reverse())
        {
            if (remaining <= 0) break;
            if (remaining >= (receipt.Quantity ?? 0m))
            {
                remaining -= receipt.Quantity ?? 0m;
                fifoValue += Cost(receipt);
            }
            else
            {
                fifoValue += UnitCost(receipt) * remaining;
                remaining = 0m;
            }
        }
        var averageCost = stock == 0 ? 0m : fifoValue / stock;
        var entry = history.LastOrDefault(r => r.Date <= now && r.Direction == 1 && r.Type is 1 or 11);
        var entryCost = entry == null ? 0m : UnitCost(entry);
        var referenceCost = System.Math.Max(averageCost, entryCost);
        var receipts = movements.Where(r => r.Direction > 0).Sum(r => r.Quantity ?? 0m);
        var outgoing = movements.Where(r => r.Direction < 0).Sum(r => r.Quantity ?? 0m);
        return new(
            receipts,
            outgoing,
            balance,
            movements.Where(r => r.Direction > 0).Sum(r => r.Net ?? 0m),
            movements.Where(r => r.Direction < 0).Sum(r => r.Net ?? 0m),
            runs,
            averageCost,
            entryCost,
            entry?.Date,
            referenceCost,
            balance * referenceCost);
    }
}
