/*
 * Checks a stock console filter, values one material's stock from its movements, and rolls valued
 * items up into group totals. Validate must run before CalculateItem, because CalculateItem reads
 * Warehouses.Length and indexes its method table by CostMethod; it relies on Validate having kept
 * Warehouses non-null and CostMethod within 0 to 3. Summarize then takes the items built this way.
 */
namespace Allevik.Platform.Application;

public static class StockConsoleRules
{
    static readonly string[] GroupBys = ["category", "brand", "material-group"];
    static readonly string[] Statuses = ["all", "active", "passive"];

    /// <summary>
    /// Cost methods: 0 last purchase, 1 FIFO, 2 weighted average of receipts, 3 purchase price list.
    /// </summary>
    public static void Validate(StockConsoleFilter filter)
    {
        if (filter is null) throw new ArgumentException("Filtre gereklidir.");
        if (filter.Warehouses is null) throw new ArgumentException("Ambar seçiniz.");
        if (filter.CostMethod is < 0 or > 3) throw new ArgumentException("Maliyet yöntemi geçersiz.");
        if (!GroupBys.Contains(filter.GroupBy)) throw new ArgumentException("Sınıflandırma geçersiz.");
        if (!Statuses.Contains(filter.Status)) throw new ArgumentException("Durum geçersiz.");
        if (filter.CodeFrom != "" && filter.CodeTo != "" && string.CompareOrdinal(filter.CodeFrom, filter.CodeTo) > 0)
            throw new ArgumentException("Başlangıç kodu bitiş kodundan büyük olamaz.");
    }

    /// <summary>
    /// The stock at the filter date, valued by MaterialFixedCostRules: the console's methods 0-3 are
    /// its methods 0, 2, 1 and 4; no warehouse chosen means every warehouse of the movements.
    /// </summary>
    public static StockConsoleItem CalculateItem(StockConsoleFilter filter, StockConsoleCard card, IEnumerable<MaterialCostMovement> movements)
    {
        // Movements dated at any time on the To day, up to 23:59:59, are included.
        var until = filter.To.ToDateTime(new TimeOnly(23, 59, 59));
        var all = movements.ToArray();
        // An empty selection becomes the distinct warehouses that occur in the movements, so the
        // quantity and every cost call work over the same set.
        var warehouses = filter.Warehouses.Length == 0 ? all.Select(r => r.Warehouse).Distinct().ToArray() : filter.Warehouses;
        // Each quantity is multiplied by its Direction, and a null quantity counts as 0;
        // quantities 10, 5 and 4 with directions 1, 1 and -1 sum to 11.
        var quantity = all.Where(r => r.Date <= until && warehouses.Contains(r.Warehouse)).Sum(r => (r.Quantity ?? 0) * r.Direction);
        decimal Cost(int method) => MaterialFixedCostRules.Calculate(new(filter.To, warehouses, [], method), all, card.Sale, card.Purchase);
        var lastPurchase = Cost(0);
        // Method 0 reuses the cost already computed for lastPurchase; CostMethod 2, for example,
        // picks index 2 of the table, which is the calculator's method 1.
        var unit = filter.CostMethod == 0 ? lastPurchase : Cost(new[] { 0, 2, 1, 4 }[filter.CostMethod]);
        return new(card.Id, card.Code, card.Name, card.GroupCode, card.GroupName, card.Unit, quantity, unit, quantity * unit, lastPurchase, card.Sale);
    }

    /// <summary>
    /// Each group takes its name from its first item and is sorted by code with an ordinal
    /// comparison; Negative counts the items whose quantity is below zero.
    /// </summary>
    public static StockConsoleResult Summarize(StockConsoleFilter filter, IEnumerable<StockConsoleItem> source)
    {
        var items = source.ToArray();
        var groups = items.GroupBy(i => i.GroupCode)
            .Select(g => new StockConsoleGroup(g.Key, g.First().GroupName, g.Count(), g.Sum(i => i.Quantity), g.Sum(i => i.Net)))
            .OrderBy(g => g.Code, StringComparer.Ordinal).ToArray();
        return new(items, groups, items.Sum(i => i.Net), items.Length, items.Count(i => i.Quantity < 0));
    }
}
