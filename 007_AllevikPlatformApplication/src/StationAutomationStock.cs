
/*
 * Turns automation sales into stock consumption lines. It skips transfer-fleet rows, non-positive
 * quantities, and codes that do not match the material's registered code, then sums quantity per
 * code and price.
 */
namespace Allevik.Platform.Application;

public static class StationAutomationStock
{
	public static IReadOnlyList<MaterialConsumptionLine> Lines(IReadOnlyList<StationAutomationSale> sales, IReadOnlyDictionary<int, string?> materialCodes)
	{
		// The grouping key is the trimmed code, so sales coded "A " and "A" at price 10 merge into
		// one line. A negative price becomes 0, and the line takes the first sale's material id.
		return sales.Where(s => !StationAutomationRules.Transfer(s.Row.Fleet) && s.Row.Quantity > 0 && !string.IsNullOrWhiteSpace(s.Row.MaterialCode) && materialCodes.TryGetValue(s.MaterialId, out var code) && code?.Trim() == s.Row.MaterialCode.Trim()).GroupBy(s => (code: s.Row.MaterialCode.Trim(), price: s.Row.Price)).Select(g => new MaterialConsumptionLine(g.First().MaterialId, g.Sum(s => s.Row.Quantity), Math.Max(g.Key.price, 0), "Vardiya Otomasyon Stok Çıkışı")).ToArray();
	}
}
