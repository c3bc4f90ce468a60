/*
 * Computes stock availability per material by subtracting pending sales from stock on hand and
 * adding pending purchases. Each stock item must have a matching card, which supplies its
 * category, subcategory, brand and weight per unit. The item rows are then summed into category,
 * subcategory and unit groups, along with overall totals and shortage counts.
 */
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;

public static class StockAvailabilityRules
{
    public static StockAvailabilityResult Calculate(IEnumerable<StockConsoleItem> stock, IEnumerable<StockAvailabilityCard> cards, IEnumerable<StockAvailabilityOrder> orders)
    {
        // ToDictionary throws if two cards share an Id.
        Dictionary<int, StockAvailabilityCard> definitions = cards.ToDictionary(c => c.Id);
        // Only Type 2 orders count as pending sales and only Type 1 as pending purchases; orders
        // of any other type are ignored.
        Dictionary<int, (decimal Sales, decimal Purchases)> pending = orders.GroupBy(o => o.MaterialId).ToDictionary(g => g.Key, g => (g.Where(o => o.Type == 2).Sum(Pending), g.Where(o => o.Type == 1).Sum(Pending)));
        StockAvailabilityItem[] items = stock.Select(s =>
        {
            // A stock item with no matching card throws here.
            StockAvailabilityCard c = definitions[s.Id];
            (decimal Sales, decimal Purchases) p = pending.GetValueOrDefault(s.Id);
            // For example, Quantity 10 with 15 pending sales and 3 pending purchases gives -5
            // here, a possible -2 and a shortage of 2. The status checks run in order, so this
            // item takes the first label.
            decimal availabilityBeforePurchases = s.Quantity - p.Sales;
            decimal possible = availabilityBeforePurchases + p.Purchases;
            return new StockAvailabilityItem(s.Id,s.Code,s.Name,c.Category,Label(c.Category,c.CategoryName),c.Subcategory,Label(c.Subcategory,c.SubcategoryName),c.Brand,s.Unit??string.Empty,
            s.Quantity,p.Sales,p.Purchases,availabilityBeforePurchases,possible,Math.Max(0,-possible),s.Net,c.NetKg.HasValue?s.Quantity*c.NetKg.Value:null,possible<0?"Tedarik açığı":availabilityBeforePurchases<0?"Tedarik bekliyor":s.Quantity<0?"Negatif stok":s.Quantity==0?"Stok yok":"Yeterli")
            { SalesNet = p.Sales * s.LastPurchasePrice, PurchasesNet = p.Purchases * s.LastPurchasePrice };
        }).ToArray();
        // Subcategory keys carry their category as Extra, so equal subcategory codes under
        // different categories stay separate.
        return new(items,Group(i=>(i.Category,i.CategoryName,"")),Group(i=>(i.Subcategory,i.SubcategoryName,i.Category)),Group(i=>("", string.IsNullOrEmpty(i.Unit)?"Birimsiz":i.Unit, ""), true),
        items.Sum(i=>i.Net),items.Length,items.Count(i=>i.Possible<0),items.Count(i=>i.Real<0));

        StockAvailabilityGroup[] Group(Func<StockAvailabilityItem,(string Code,string Name,string Extra)> key, bool splitUnits=false)
        {
            // Adding the unit to the key keeps quantities in different units from being summed
            // together.
            return items.GroupBy(i=>(key(i),(splitUnits?i.Unit:string.Empty))).Select(g=>{
                // The group code is a JSON array of Extra, Code and Unit. NetKg is null if any
                // item in the group lacks it.
                string code=System.Text.Json.JsonSerializer.Serialize(new[]{g.Key.Item1.Extra,g.Key.Item1.Code,g.Key.Item2}); return new StockAvailabilityGroup(code,g.Key.Item1.Code,g.Key.Item1.Name,g.Key.Item2,g.Count(),g.Sum(i=>i.Real),g.Sum(i=>i.Sales),g.Sum(i=>i.Purchases),g.Sum(i=>i.Available),g.Sum(i=>i.Possible),g.Sum(i=>i.Shortage),g.Sum(i=>i.Net),g.Any(i=>!i.NetKg.HasValue)?null:g.Sum(i=>i.NetKg))
                {
                    SalesNet = g.Sum(i=>i.SalesNet),
                    PurchasesNet = g.Sum(i=>i.PurchasesNet)
                };
            }).OrderBy(g=>g.Name,StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),false)).ThenBy(g=>g.Unit).ToArray();
        }
    }
    /// <summary>
    /// An order with Quantity 10 and Fulfilled 4 leaves 6. If Fulfilled is 12, the result is
    /// clamped to 0, and a non-positive Quantity also gives 0.
    /// </summary>
    public static decimal Pending(StockAvailabilityOrder order)=>order.Quantity<=0?0:Math.Max(0,order.Quantity-order.Fulfilled);
    /// <summary>
    /// Falls back to the code when the name is blank, and to a fixed text when both are blank.
    /// </summary>
    static string Label(string code,string name)=>string.IsNullOrWhiteSpace(name)?string.IsNullOrWhiteSpace(code)?"Belirtilmemiş":code:name;
}
