/*
 * Derives document amounts from quantity, price and an entered total, and validates them through
 * StationEntryAmounts. A nonzero entered total wins over the product.
 */
namespace Allevik.Platform.Application;

public sealed record StationServiceAmounts(decimal Total, decimal LineGross);

public static class StationDocumentAmounts
{
    public static decimal Commodity(decimal quantity, decimal price, decimal enteredTotal)
    {
        StationEntryAmounts.ValidateQuantityPrice(quantity, price);
        return enteredTotal == 0 ? StationEntryAmounts.Product(quantity, price) : enteredTotal;
    }

    public static StationServiceAmounts Service(decimal quantity, decimal price, decimal enteredTotal)
    {
        var total = enteredTotal;
        // The product fills a zero total only when both factors are positive. With quantity 0 and
        // no total, the amount error is thrown before the quantity check.
        if (total == 0 && quantity > 0 && price > 0) total = StationEntryAmounts.Product(quantity, price);
        if (total == 0) throw new ArgumentException("Tutar Girişi Yapılmamış!");
        StationEntryAmounts.ValidateQuantityPrice(quantity, price);
        // LineGross is always quantity × price, even when the entered total differs.
        return new(total, StationEntryAmounts.Product(quantity, price));
    }
}
