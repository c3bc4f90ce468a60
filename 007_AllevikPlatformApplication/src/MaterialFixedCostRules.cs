/*
 * Works out a fixed material cost by one of seven methods, judges for each of four marketplaces
 * whether a material row can be sent, and derives a per-unit document price.
 * MaterialFixedCostRules.Calculate validates the request first. It then keeps movements up to the
 * end of the requested day, filters them by warehouse, and either averages entries, picks a latest
 * entry price, returns a supplied sales or purchase price, or uses MaterialMovementCalculations
 * for FIFO. Integration states are judged separately for each platform from one dictionary row.
 */
namespace Allevik.Platform.Application;

public sealed record MaterialFixedCostRequest(DateOnly Date, string[] Warehouses, string[] Categories, int Method = 0, int Target = 0, string Status = "active", string Code = "");

public static class MaterialFixedCostRules
{
    /// <summary>
    /// Position in this array matches the Method value 0–6 that Validate accepts.
    /// </summary>
    public static readonly string[] Methods =
    [
        "Son Alış Yoksa Son Giriş Fiyatlı", "Net Alışların Ortalaması", "Net Fifo Maliyet", "Brüt Tanımlı Satış Fiyatlı Stok",
        "Brüt Tanımlı Alış Fiyatlı Stok", "Net Fifo Maliyet +Fifo Bulunmazsa Son Alış,Devir veya Ü.Giriş", "Son Alış Yoksa,Ü.Giriş,Devir , Son Giriş, Son Giriş(Ambar Bağımsız)"
    ];
    public static void Validate(MaterialFixedCostRequest r)
    {
        // Any failed check throws the same exception, so the message never names the field at
        // fault.
        if (r.Date.Year < 1753 || r.Date == DateOnly.MaxValue || r.Method is < 0 or > 6 || r.Target is < 0 or > 2 || r.Status is not ("active" or "inactive" or "all")
            || r.Code is null || r.Code.Length > 500 || r.Warehouses is null || r.Categories is null || r.Warehouses.Length > 10000 || r.Categories.Length > 10000
            || r.Warehouses.Concat(r.Categories).Any(x => x is null || x.Length > 500))
            throw new ArgumentException("Maliyet atama filtreleri geçersiz.");
    }
    /// <summary>
    /// Used as the inclusive cut-off in Calculate: a date gives that day at 23:59:59.099.
    /// </summary>
    public static DateTime End(DateOnly date) => date.ToDateTime(new TimeOnly(23, 59, 59)).AddMilliseconds(99);
    /// <summary>
    /// Maps Target 0, 1 and 2 to a price column name and throws for anything else.
    /// </summary>
    public static string Column(int target) => target switch { 0 => "FiyatM1", 1 => "FiyatM2", 2 => "FiyatM3", _ => throw new ArgumentException("Maliyet alanı geçersiz.") };

    public static decimal Calculate(MaterialFixedCostRequest r, IEnumerable<MaterialCostMovement> movements, decimal? sales, decimal? purchase)
    {
        Validate(r);
        // rows keeps every warehouse for FIFO. selected is sorted newest first, with Id breaking
        // ties, so FirstOrDefault in Each finds the latest movement.
        var rows = movements.Where(x => x.Date <= End(r.Date)).ToArray();
        var selected = rows.Where(x => r.Warehouses.Contains(x.Warehouse)).OrderByDescending(x => x.Date).ThenByDescending(x => x.Id).ToArray();
        if (r.Method is 0 or 6) return Latest();
        if (r.Method == 1)
        {
            var stock = selected.Where(x => x.Direction == 1).ToArray();
            // A zero quantity counts as 1 and a null as 0, so quantities 0, null and 4 sum to 5.
            var quantity = stock.Sum(x => x.Quantity == 0 ? 1 : x.Quantity ?? 0);
            return quantity == 0 ? 0 : stock.Sum(MaterialMovementCalculations.Cost) / quantity;
        }
        if (r.Method == 3) return sales ?? 0;
        if (r.Method == 4) return purchase ?? 0;
        // FIFO gets the rows unfiltered by warehouse, a cut-off without the extra milliseconds,
        // and a warehouse only when exactly one is selected.
        var fifo = MaterialMovementCalculations.Calculate(rows, r.Date.ToDateTime(new TimeOnly(23, 59, 59)), r.Warehouses.Length == 1 ? r.Warehouses[0] : null).Fifo;
        // Method 5 falls back to Latest when FIFO is zero or negative; method 2 returns FIFO as it
        // is.
        return r.Method == 5 && fifo <= 0 ? Latest() : fifo;
        // Null quantity yields 0, and a zero quantity divides the cost by 1.
        decimal Each(int type) { var x = selected.FirstOrDefault(y => y.Type == type); var q = x?.Quantity; return q is null ? 0 : MaterialMovementCalculations.Cost(x!) / (q == 0 ? 1 : q.Value); }
        // Tries types 1, 26 and 90 in that order and takes the first nonzero price, or 0 if all
        // are zero.
        decimal Latest() => new[] { 1, 26, 90 }.Select(Each).FirstOrDefault(x => x != 0);
    }
}

public sealed record MaterialIntegrationState(string Platform, bool Selected, bool Included, string Reason);

public static class MaterialIntegrationRules
{
    public static MaterialIntegrationState[] States(IReadOnlyDictionary<string, object?> row)
    {
        // A missing Turu becomes -1, which then fails the type check.
        var type = row.GetValueOrDefault("Turu") is null ? -1 : Convert.ToInt32(row["Turu"]);
        string Text(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
        bool Flag(string key) => row.GetValueOrDefault(key) is bool x && x;

        MaterialIntegrationState state(string name, string flag, string identity, string? status, string[] blocked)
        {
            var selected = Flag(flag);
            if (!selected) return new(name, false, false, "Gönderim işareti kapalı.");
            // Checks run in order: flag, type, identity, blocked status. The first failure
            // supplies the reason.
            if (type is not (0 or 11)) return new(name, true, false, "ERP servisi yalnız ticari malzeme ve karma koli türünü seçer.");
            if (Text(identity) == "") return new(name, true, false, identity + " alanı boş.");
            if (status is not null && blocked.Contains(Text(status))) return new(name, true, false, Text(status));
            return new(name, true, Text(identity) != "" && (status is null || !blocked.Contains(Text(status))), "Kart, ERP servisinin ürün seçim koşullarını sağlıyor. Servis çalışması ve uzaktaki sonuç ayrıca doğrulanmalıdır.");
        }
        return [
            state("Trendyol", "PazarYeriGonderTrendyol", "EticaretBarkod1", "Ozelkod1", ["Trendyol Kilitli", "Trendyol Arşiv", "Trendyol Satışa Kapalı"]),
            state("Hepsiburada", "PazarYeriGonderHepsiburada", "PazarYeriHepsiBuradaSku", "Ozelkod2", ["Hepsiburada Kilitli veya Envanterde Değil"]),
            state("Farmazon", "PazarYeriGonderFarmazon", "FarmazonUrunKodu", null, []),
            state("Ticimax", "TicimaxYayinla", "TicimaxUrunId", null, [])
        ];
    }
}

public static class MaterialListCalculations
{
    public static decimal? LastDocumentPrice(decimal? net, decimal? warehouseExpenses, decimal? expenses, decimal? foreignTrade, decimal? priceDifferenceIncome, decimal? quantity)
    {
        var value = net.GetValueOrDefault() + warehouseExpenses.GetValueOrDefault() + expenses.GetValueOrDefault() + foreignTrade.GetValueOrDefault() - priceDifferenceIncome.GetValueOrDefault();
        // Zero quantity returns the total undivided, and null quantity gives null. Net 100,
        // expenses 20, income 10 and quantity 4 give 27.5.
        return quantity == 0 ? value : quantity is null ? null : value / quantity;
    }
}
