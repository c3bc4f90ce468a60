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

    public static StockConsoleItem CalculateItem(StockConsoleFilter filter, StockConsoleCard card, IEnumerable<MaterialCostMovement> movements)
    {
        var until = filter.To.ToDateTime(new TimeOnly(23, 59, 59));
        // No selected warehouses means all warehouses.
        var rows = movements.Where(r => r.Date <= until && (filter.Warehouses.Length == 0 || filter.Warehouses.Contains(r.Warehouse)))
            .OrderBy(r => r.Date).ThenBy(r => r.Id).ToArray();
        var quantity = rows.Sum(r => (r.Quantity ?? 0) * r.Direction);
        var lastPurchase = rows.LastOrDefault(r => r.Direction == 1 && r.Type == 1) is { } purchase
            ? MaterialMovementCalculations.UnitCost(purchase) : card.Purchase;
        var receipts = rows.Where(r => r.Direction == 1).ToArray();
        decimal unit = filter.CostMethod switch
        {
            0 => lastPurchase,
            1 => MaterialMovementCalculations.Calculate(rows, until, filter.Warehouses.Length == 1 ? filter.Warehouses[0] : null).Fifo,
            2 => receipts.Sum(r => r.Quantity ?? 0) is var received and not 0 ? receipts.Sum(MaterialMovementCalculations.Cost) / received : lastPurchase,
            _ => card.Purchase
        };
        return new(card.Id, card.Code, card.Name, card.GroupCode, card.GroupName, card.Unit, quantity, unit, quantity * unit, lastPurchase, card.Sale);
    }

    public static StockConsoleResult Summarize(StockConsoleFilter filter, IEnumerable<StockConsoleItem> source)
    {
        var items = source.ToArray();
        var groups = items.GroupBy(i => i.GroupCode)
            .Select(g => new StockConsoleGroup(g.Key, g.First().GroupName, g.Count(), g.Sum(i => i.Quantity), g.Sum(i => i.Net)))
            .OrderBy(g => g.Code, StringComparer.Ordinal).ToArray();
        return new(items, groups, items.Sum(i => i.Net), items.Length, items.Count(i => i.Quantity < 0));
    }
}
