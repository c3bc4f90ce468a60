namespace Allevik.Platform.Application;

/// <summary>
/// A stock row the profitability report reads: a receipt line (Quantity, Cost) or a warehouse
/// balance (Balance) of one stock code.
/// </summary>
public sealed record ProfitabilityRow(long Id, int MaterialId, string Code, string Variant, string Warehouse, string Department, DateTime Date,
    decimal Quantity, decimal Balance, MaterialCostMovement? Cost);

/// <summary>
/// The cost of a sold quantity for the profitability report. With fifo the stock on hand is valued
/// at the latest receipts (as MaterialMovementCalculations values stock), else at the weighted
/// average of the receipts. netOnly prices receipts at their net alone, without the reflected
/// expenses. Receipts of departments outside departments (null: all) are left out; a receipt
/// without department counts as department. A currency other than TL (0 or 1) divides by its rate
/// on the sale date; digits above 0 round the unit cost. With lastReceipt, no stock on hand falls
/// back to the latest receipt's cost.
/// </summary>
public sealed class ProfitabilityRules(int currency, bool fifo, bool netOnly, string department, IReadOnlySet<string>? departments, int digits,
    Func<int, DateTime, decimal> rate, bool lastReceipt)
{
    List<ProfitabilityRow> receipts = [];
    Dictionary<string, decimal> stock = new(StringComparer.Ordinal);

    public void Load(IEnumerable<ProfitabilityRow> entries, IEnumerable<ProfitabilityRow> balances)
    {
        receipts = entries.Where(r => r.Quantity > 0 && (departments is null || departments.Contains(r.Department == "" ? department : r.Department)))
            .OrderBy(r => r.Date).ThenBy(r => r.Id).ToList();
        stock = balances.GroupBy(b => b.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Sum(b => b.Balance), StringComparer.Ordinal);
    }

    /// <summary>
    /// The cost of quantity and a note when it was not priced from the stock on hand.
    /// </summary>
    public (decimal Cost, string Message) Calculate(int material, string code, string variant, DateTime date, decimal quantity, decimal net)
    {
        var own = receipts.Where(r => r.Code == code && r.MaterialId == material && r.Date <= date && (variant == "" || r.Variant == variant)).ToList();
        if (own.Count == 0) return (0, "Giriş hareketi bulunamadı.");
        decimal Unit(ProfitabilityRow r) => r.Cost is null ? 0 : netOnly ? (r.Cost.Net ?? 0) / r.Quantity : MaterialMovementCalculations.UnitCost(r.Cost);
        string message = "";
        decimal unit;
        if (!fifo) unit = own.Sum(r => Unit(r) * r.Quantity) / own.Sum(r => r.Quantity);
        else
        {
            decimal remaining = stock.GetValueOrDefault(code), covered = 0, value = 0;
            foreach (var r in Enumerable.Reverse(own))
            {
                if (remaining <= 0) break;
                decimal take = Math.Min(remaining, r.Quantity);
                value += take * Unit(r); covered += take; remaining -= take;
            }
            if (covered > 0) unit = value / covered;
            else if (lastReceipt) { unit = Unit(own[^1]); message = "Stok bakiyesi olmadığından son giriş maliyeti kullanıldı."; }
            else return (0, "Stok bakiyesi yok.");
        }
        if (currency > 1)
        {
            decimal r = rate(currency, date);
            if (r > 0) unit /= r; else message = (message + " Kur bulunamadı; TL maliyet kullanıldı.").Trim();
        }
        if (digits > 0) unit = Math.Round(unit, digits, MidpointRounding.AwayFromZero);
        return (unit * quantity, message);
    }
}
