namespace Allevik.Platform.Application;

/// <summary>
/// Fatura ürün fiyatı önerisi için saf yardımcı.
/// </summary>
public static class InvoicePriceRules
{
    /// <summary>
    /// Malzeme, cari ve şirket alanlarından ürünün sabit fiyatı.
    /// </summary>
    public static decimal Fixed(IReadOnlyDictionary<string, object> material, IReadOnlyDictionary<string, object>? customer, IReadOnlyDictionary<string, object>? company, string kind)
    {
        // Every argument, including kind, passes through unchanged.
        return ErpPricingRules.Fixed(material, customer, company, kind);
    }
}
