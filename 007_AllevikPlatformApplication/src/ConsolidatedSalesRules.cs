/*
 * Checks a consolidated sales filter, maps a sale type to a comma-separated list of type codes,
 * signs net amounts, and rolls sales lines into a grand total plus per-company, category,
 * salesperson, customer, product and document rows, all built through Aggregate.
 */
namespace Allevik.Platform.Application;


public static class ConsolidatedSalesRules
{
    public static void Validate(ConsolidatedSalesFilter f)
    {
        // Every failed check throws the same exception: 1–4 distinct positive company ids, From
        // year at least 1753, To below DateOnly.MaxValue, From not after To, and SaleType and
        // Visibility from fixed sets.
        if (f.Companies is null || f.Companies.Length < 1 || f.Companies.Length > 4 ||
            f.Companies.Distinct().Count() != f.Companies.Length || f.Companies.Any(x => x <= 0) ||
            f.From.Year < 1753 || f.To == DateOnly.MaxValue || f.From > f.To ||
            f.SaleType is not ("materials" or "services" or "all") ||
            f.Visibility is not ("all" or "hidden" or "normal"))
            throw new ArgumentException("Tarih aralığını ve 1–4 farklı şirket seçimini kontrol edin.");
    }
    /// <summary>
    /// Any value other than "services" or "all" gets the default list; dispatch appends 18, 17 and
    /// 13.
    /// </summary>
    public static string Types(string saleType, bool dispatch) => saleType switch
    {
        "services" => "9",
        "all" => dispatch ? "8,3,7,9,18,17,13" : "8,3,7,9",
        _ => dispatch ? "8,3,7,18,17,13" : "8,3,7"
    };
    public static decimal Signed(decimal net, int type, int direction)
    {
        // A nonzero direction wins; otherwise types 6–9 and 17–18 give -1, so net 100 with type 8
        // returns 100 and with type 3 returns -100.
        int sign = direction == 0 ? (type is >= 6 and <= 9 or >= 17 and <= 18 ? -1 : 1) : direction;
        return net * -sign;
    }
    public static ConsolidatedSalesRow Aggregate(string key, string name,
        IEnumerable<ConsolidatedSalesLine> source)
    {
        // Materialized once because the row needs several passes over the lines.
        var a = source.ToArray();
        // Lines without a positive Rate add 0 to the converted sum and are counted in the last
        // argument.
        return new ConsolidatedSalesRow(key, name, a.Sum(x => x.Net), a.Sum(x =>
            x.Rate is > 0 ? x.Net / x.Rate.Value : 0), a.Select(x => x.Customer).Distinct().Count(),
            a.Select(x => x.Product).Distinct().Count(), a.Select(x => x.Document).Distinct().Count(),
            a.Count(x => x.Rate is not > 0));
    }
    public static ConsolidatedSalesResult Calculate(IReadOnlyList<ConsolidatedSalesLine> lines)
    {
        // Each group takes its ordinally greatest name, rows sort by Net descending with ordinal
        // Key as tie-break, then limit cuts the list.
        ConsolidatedSalesRow[] G(Func<ConsolidatedSalesLine, string> key,
            Func<ConsolidatedSalesLine, string> name, int limit = int.MaxValue) =>
            lines.GroupBy(key).Select(g => Aggregate(g.Key, g.Select(name).OrderByDescending(x =>
                x, StringComparer.Ordinal).First(), g)).OrderByDescending(x => x.Net)
            .ThenBy(x => x.Key, StringComparer.Ordinal).Take(limit).ToArray();
        return new(Aggregate("total", "Genel Toplam", lines), G(x => x.Company, x => x.CompanyName),
            G(x => x.Category, x => x.Category), G(x => x.Salesperson, x => x.Salesperson),
            G(x => x.Customer, x => x.CustomerName, 100), G(x => x.Product, x => x.ProductName, 100),
            G(x => x.Document, x => x.DocumentName, 100));
    }
}
