/*
 * Picks the movement types for sales or purchase price history and scales a price to a chosen
 * unit.
 */
namespace Allevik.Platform.Application;

public static class MaterialPriceHistory
{
    public static short[] Types(string kind) => kind switch
    {
        "sales" => [8, 9, 7],
        "purchases" => [1, 2, 4],
        _ => throw new System.ArgumentException("Fiyat geçmişi türü geçersiz.")
    };

    /// <summary>
    /// A zero base quantity is treated as 1; for example, amount 50, base 10 and factor 12 give 60.
    /// </summary>
    public static decimal? Selected(decimal? amount, decimal? baseQuantity, decimal factor)
    {
        if (factor <= 0) throw new System.ArgumentException("Birim çarpanı geçersiz.");

        return baseQuantity is not null && amount is not null
            ? amount / (baseQuantity is 0 ? 1 : baseQuantity) * factor
            : null;
    }
}
