/*
 * Computes production costs from inventory movements: FIFO valuation of stock exits, averaged lot
 * prices, and per-group costing that adds an allocated share of cost-center expenses to consumed
 * material cost. Calculate walks each group once. It prices inputs from the supplied lot prices or
 * from the movement's own price, then writes detail, material, waste, expense and summary rows
 * into one result and finally prices the group's outputs at the combined unit cost. Every ratio
 * goes through Divide, so a zero quantity yields zero instead of throwing. Context and Waste build
 * the shared keyed rows that those collections hold.
 */
using System.Globalization;

namespace Allevik.Platform.Application;
public static class ProductionCosting
{
    /// <summary>
    /// Rejects a null filter, either date in a year before 1753, an end date on the last
    /// representable day, or a start date after the end; time of day is ignored for the ordering
    /// check.
    /// </summary>
    public static void Validate(ProductionCostingFilter filter)
    {
        if (filter == null || filter.From.Year < 1753 || filter.To.Year < 1753
            || filter.To.Date >= DateTime.MaxValue.Date || filter.From.Date > filter.To.Date)
            throw new ArgumentException("Başlangıç ve bitiş tarihlerini kontrol edin.");
    }
    /// <summary>
    /// A zero quantity gives zero rather than an exception, so empty groups, missing lots and
    /// unbound products all cost 0.
    /// </summary>
    public static decimal Divide(decimal value, decimal quantity) => quantity == decimal.Zero ? decimal.Zero : value / quantity;
    /// <summary>
    /// Matches only these exact spellings, ton units included; any other casing such as "kG" counts
    /// as not kilograms.
    /// </summary>
    public static bool IsKilogram(string unit) => unit is "Kg" or "KG" or "kg" or "Ton" or "ton" or "TON" or "KGM"
        or "Kgm" or "Kilogram" or "KİLOGRAM" or "KILOGRAM";

    /// <summary>
    /// Values each exit per material by consuming entries oldest first, by date and then by id.
    /// Index and current (the unconsumed quantity of the entry at index) carry over between exits
    /// of the same material, so a partly used entry supplies the next exit. Example: with entries
    /// of 10 at 5 and 10 at 7, an exit of 15 gives 10×5 + 5×7 = 85, unit 85/15 ≈ 5.67, and leaves 5
    /// on the second entry.
    /// </summary>
    public static CostingFifoValue[] Fifo(IEnumerable<CostingMovement> movements, CancellationToken ct = default)
    {
        var output = new List<CostingFifoValue>();
        foreach (var group in movements.GroupBy(m => m.MaterialId))
        {
            var entries = group.Where(m => m.Direction == 1).OrderBy(m => m.Date).ThenBy(m => m.Id).ToArray();
            var prices = entries.Select(entry => entry.Cost).ToArray();
            var exits = group.Where(m => m.Direction == -1).OrderBy(m => m.Date).ThenBy(m => m.Id);
            int index = 0;
            decimal current = entries.Length == 0 ? 0m : entries[0].Quantity;
            foreach (var exit in exits)
            {
                ct.ThrowIfCancellationRequested();
                decimal quantity = exit.Quantity, value = 0m;
                // Only entries dated on or before the exit are consumed; if they run out, the
                // uncovered quantity adds no value but the unit still divides by the full exit
                // quantity.
                while (quantity > 0 && index < entries.Length && entries[index].Date <= exit.Date)
                {
                    // An exhausted entry advances the cursor; past the last entry current becomes
                    // 0 and the index bound ends the loop.
                    if (current == 0)
                    {
                        index++;
                        current = index < entries.Length ? entries[index].Quantity : 0m;
                    }
                    else if (current < 0)
                    {
                        value += current * prices[index];
                        quantity -= current;
                        current = 0;
                    }
                    else
                    {
                        decimal consumed = Math.Min(quantity, current);
                        value += consumed * prices[index];
                        quantity -= consumed;
                        current -= consumed;
                    }
                }
                // The flag is true only for ProductionExit and WorkOrderExit movement types.
                output.Add(new CostingFifoValue(exit.Id, Divide(value, exit.Quantity), exit.Type is (int)InventoryMovementType.ProductionExit or (int)InventoryMovementType.WorkOrderExit));
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Averages only Purchase and PeriodInput movements, valuing each at Net plus ForeignCost minus
    /// DiscountCost, with missing costs as 0. Example: 10 units at net 100 and 10 units at net 140
    /// with 20 foreign cost give 260/20 = 13.
    /// </summary>
    public static decimal LotPrice(IEnumerable<CostingMovement> entries)
    {
        decimal quantity = 0m, value = 0m;
        foreach (var entry in entries.Where(m => m.Type is (int)InventoryMovementType.Purchase or (int)InventoryMovementType.PeriodInput))
        {
            quantity += entry.Quantity;
            value += entry.Net + entry.ForeignCost.GetValueOrDefault() - entry.DiscountCost.GetValueOrDefault();
        }
        return Divide(value, quantity);
    }

    /// <summary>
    /// The percent share cancels out: expense 1000, product 20 and center 80 give 25%, a share of
    /// 250 and 12.5 per unit, the same as 1000/80. A zero product quantity returns 0.
    /// </summary>
    public static decimal ExpensePerUnit(decimal expense, decimal productQuantity, decimal centerQuantity)
    {
        decimal percent = Divide(productQuantity, centerQuantity) * 100m;
        return Divide(expense / 100m * percent, productQuantity);
    }

    /// <summary>
    /// Quantity-weighted mean price: rows (10, 5) and (30, 9) give (50 + 270)/40 = 8.
    /// </summary>
    public static decimal Weighted(IEnumerable<(decimal Quantity, decimal AveragePrice)> rows)
    {
        decimal quantity = 0m, value = 0m;
        foreach (var row in rows) { quantity += row.Quantity; value += row.Quantity * row.AveragePrice; }
        return Divide(value, quantity);
    }

    public static CostingResult Calculate(ProductionCostingFilter filter, CostingGroup[] groups,
        CostingBinding[] bindings, CostingExpense[] expenses, IReadOnlyDictionary<int, decimal> productQuantities,
        IReadOnlyDictionary<int, decimal> lotPrices, CancellationToken ct = default)
    {
        Validate(filter);
        var result = new CostingResult([], [], [], [], [], []);
        // Bindings are looked up by (Tree, DefinitionId); a missing key yields an empty sequence,
        // so a group without bindings gets a zero expense rate.
        var centerBindings = bindings.ToLookup(b => (b.Tree, b.DefinitionId));
        var expensesByCenter = expenses.ToLookup(e => e.CenterId);
        // Total quantity per center, counting each bound product once; products absent from
        // productQuantities add 0.
        var centerProductQuantities = bindings.GroupBy(b => (b.Tree, b.CenterId))
            .ToDictionary(g => g.Key, g => g.Select(b => b.ProductId).Distinct().Sum(id => productQuantities.GetValueOrDefault(id)));
        // Caches the per-unit expense rate by (Tree, DefinitionId), so expense rows are written
        // only for the first group with that key.
        var expensePercents = new Dictionary<(bool Tree, int DefinitionId), decimal>();
        foreach (var group in groups)
        {
            ct.ThrowIfCancellationRequested();
            decimal inputCost = 0m;
            decimal outputQuantity = group.Outputs.Sum(l => l.Movement.Quantity);
            foreach (var line in group.Inputs)
            {
                var movement = line.Movement;
                // Lot-tracked inputs take the precomputed lot price, or 0 if the lot is absent;
                // others use Price per UnitFactor.
                decimal unitPrice = movement.LotId > 0 ? lotPrices.GetValueOrDefault(movement.LotId) : Divide(movement.Price, movement.UnitFactor);
                decimal cost = unitPrice * movement.Quantity;
                inputCost += cost;
                // Keyed by movement id; a repeated id keeps the last price written.
                result.Prices[movement.Id] = unitPrice;
                var detail = new Dictionary<string, object?>
                {
                    ["Tarih"] = movement.Date, ["IsemriNo"] = group.Number,
                    ["IsemriUretilenKategori"] = group.Product.Category, ["IsemriUretilenAltKategori"] = group.Product.Subcategory,
                    ["IsemriUretilenUrunKodu"] = group.Product.Code, ["IsemriUretilenUrunAdi"] = group.Product.Name,
                    ["MalzemeKodu"] = line.Material.Code, ["MalzemeAdi"] = line.Material.Name,
                    ["LotNo"] = movement.LotId > 0 ? line.LotNumber : "Lotsuz!", ["Miktar"] = movement.Quantity,
                    ["Brmfiyati"] = unitPrice, ["ToplamAlimFiyati"] = cost, ["YansiyanMasraf"] = 0m,
                    ["BirimMasrafi"] = 0m, ["ToplamBirimMaliyet"] = unitPrice
                };
                result.Details.Add(detail);
                var materialInfo = Context(group, movement.Date);
                materialInfo["MalzemeKodu"] = line.Material.Code; materialInfo["MalzemeAdi"] = line.Material.Name;
                materialInfo["MalzemeKategori"] = line.Material.Category; materialInfo["IsemriMalzemeKategor"] = group.Product.Category;
                materialInfo["Maliyet"] = cost; materialInfo["Miktar"] = movement.Quantity; result.Materials.Add(materialInfo);
                // Waste rows for inputs come only from non-Tree groups, and when
                // HideNormalProduction is set, only from Free lines.
                if (!group.Tree && (line.Free || !filter.HideNormalProduction))
                {
                    // A line is excluded if flagged ExcludeWaste or, when KilogramsOnly is set,
                    // not in kilograms. Excluded non-free lines are dropped, while excluded free
                    // ones still get a row with zero consumption.
                    bool excluded = line.ExcludeWaste || (filter.KilogramsOnly && !IsKilogram(line.Unit));
                    if (!line.Free && excluded) continue;
                    var waste = Waste(group, movement.Date);
                    waste["Tur"] = "Sarf Çıkışı";
                    waste["SarfMiktar"] = excluded ? 0m : movement.Quantity;
                    waste["FarkMiktar"] = excluded ? 0m : movement.Quantity;
                    // With KilogramsOnly on, a free ExcludeWaste line records its quantity in the
                    // Kgm or Ad column according to IsKilogram.
                    if (line.Free && filter.KilogramsOnly && line.ExcludeWaste)
                        waste[IsKilogram(line.Unit) ? "FireHesaplanmayacakMiktarKgm" : "FireHesaplanmayacakMiktarAd"] = movement.Quantity;
                    result.Waste.Add(waste);
                }
            }
            foreach (var line in group.Outputs.Where(l => l.Free || !filter.HideNormalProduction))
            {
                var waste = Waste(group, line.Movement.Date);
                // Output is entered as a negative difference, so FarkMiktar summed over a group
                // nets consumption against production.
                waste["Tur"] = "Üretimden Giriş"; waste["UretimMiktar"] = line.Movement.Quantity; waste["FarkMiktar"] = -line.Movement.Quantity;
                result.Waste.Add(waste);
            }
            var key = (group.Tree, group.DefinitionId);
            if (!expensePercents.TryGetValue(key, out decimal percent))
            {
                decimal totalExpense = 0m, productQuantity = 0m;
                foreach (var binding in centerBindings[key])
                {
                    productQuantity = productQuantities.GetValueOrDefault(binding.ProductId);
                    decimal centerQuantity = centerProductQuantities[(binding.Tree, binding.CenterId)];
                    // Product's percent share of its center's quantity, applied to the center's
                    // total expenses: 1000 of expenses with 20 of 80 units adds 250.
                    decimal productPercent = Divide(productQuantity, centerQuantity) * 100m;
                    totalExpense += expensesByCenter[binding.CenterId].Sum(e => e.Amount) / 100m * productPercent;
                    foreach (var expense in expensesByCenter[binding.CenterId])
                    {
                        // Expense rows describe the binding's product when it has one, otherwise
                        // the group's.
                        var row = Context(group with { Product = binding.Product ?? group.Product }, expense.Date);
                        row["IsemriNo"] = binding.Number;
                        row["IsemriMalzemeKodu"] = (binding.Product ?? group.Product).Code;
                        row["MasrafMerkezi"] = expense.CenterName;
                        row["HizmetMalzemeKodu"] = expense.Code; row["HizmetMalzemeAdi"] = expense.Name;
                        row["HesapKodu"] = filter.AccountingNames ? expense.AccountCode : expense.Code;
                        row["HesapAdi"] = filter.AccountingNames ? expense.AccountName : expense.Name;
                        row["YansiyanMasraf"] = expense.Amount / 100m * productPercent;
                        result.Expenses.Add(row);
                    }
                }
                // The cached rate is an expense per unit, later multiplied by each group's output
                // quantity.
                percent = Divide(totalExpense, productQuantity);
                expensePercents[key] = percent;
            }
            // Example: input cost 500, output 50 and rate 2 give expense 100, unit material 10 and
            // unit cost 12.
            decimal expenseCost = percent * outputQuantity;
            decimal unitMaterial = Divide(inputCost, outputQuantity), unitCost = Divide(inputCost + expenseCost, outputQuantity);
            result.Summary.Add(new CostingSummary(null, group.Number, group.Product.Category, group.Product.Subcategory,
                group.Product.Code, group.Product.Name, outputQuantity, unitMaterial, inputCost, expenseCost, percent, unitCost));
            // Outputs are priced at the full unit cost, expenses included.
            foreach (var line in group.Outputs) result.Prices[line.Movement.Id] = unitCost;
        }
        return result;
    }

    /// <summary>
    /// Common keys every row starts with; Ay is the two-digit month followed by its abbreviated
    /// name in the tr-TR culture.
    /// </summary>
    static Dictionary<string, object?> Context(CostingGroup g, DateTime date) => new()
    {
        ["Tarih"] = date, ["Ay"] = date.ToString("MM-MMM", CultureInfo.GetCultureInfo("tr-TR")), ["IsemriNo"] = g.Number,
        ["IsemriMalzemeAdi"] = g.Product.Name, ["IsemriMalzemeKategori"] = g.Product.Category
    };
    /// <summary>
    /// Extends the common row with all five quantity columns set to 0, so every waste row carries
    /// the same keys whichever ones the caller fills.
    /// </summary>
    static Dictionary<string, object?> Waste(CostingGroup g, DateTime date)
    {
        var row = Context(g, date);
        foreach (var name in new[] { "SarfMiktar", "UretimMiktar", "FireHesaplanmayacakMiktarKgm", "FireHesaplanmayacakMiktarAd", "FarkMiktar" })
            row[name] = 0m;
        return row;
    }
}
