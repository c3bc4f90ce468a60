/*
 * Parses station entry text fields and recomputes whichever of quantity, price or total the user
 * did not just edit. Calculate returns the field to update and its value, or "none" with an
 * optional message when a zero divisor or a service rule blocks the result.
 */
using System.Globalization;

namespace Allevik.Platform.Application;

public sealed record StationEntryCalculation(string Target, decimal Value, string? Error = null);

public static class StationEntryAmounts
{
    /// <summary>
    /// Only a point and a leading sign are accepted, so "1,5", " 5" or "1e3" yield the fallback.
    /// </summary>
    private static decimal Parse(string? text, decimal fallback)
    {
        return decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    public static decimal Product(decimal quantity, decimal price) => quantity * price;

    /// <summary>
    /// Only exact zero throws; negative quantities or prices pass.
    /// </summary>
    public static void ValidateQuantityPrice(decimal quantity, decimal price)
    {
        if (quantity == 0) throw new ArgumentException("Miktar Girişi Yapılmamış!");
        if (price == 0) throw new ArgumentException("Fiyat Girişi Yapılmamış!");
    }

    public static decimal Credit(decimal quantity, decimal price)
    {
        ValidateQuantityPrice(quantity, price);
        return Product(quantity, price);
    }

    public static StationEntryCalculation Calculate(string? change, string? quantity, string? price, string? total, StationEntryProfile profile = StationEntryProfile.Credit)
    {
        if (!Enum.IsDefined(profile)) throw new ArgumentException("İstasyon hesaplama türü geçersiz.");
        var quantityValue = Parse(quantity, 1);
        // A missing price defaults to 1 for credit but 0 for service.
        var priceValue = Parse(price, profile == StationEntryProfile.Service ? 0 : 1);
        var totalValue = Parse(total, 0);
        // For service, a total edit with a non-positive divisor, such as price -2, returns the
        // entered total without a message.
        if (profile == StationEntryProfile.Service && (change == "total-quantity" && priceValue <= 0 || change == "total-price" && quantityValue <= 0))
            return new StationEntryCalculation("none", totalValue);
        // Quantity or price edits give the total, for example 3 × 2.5 = 7.5. Total edits divide
        // the total by the other field.
        return change switch
        {
            "quantity" or "price" => new StationEntryCalculation("total", Product(quantityValue, priceValue)),
            "total-quantity" => priceValue == 0 ? new StationEntryCalculation("none", totalValue, "Fiyat sıfır olduğundan miktar hesaplanamıyor.") : new StationEntryCalculation("quantity", totalValue / priceValue),
            "total-price" => quantityValue == 0 ? new StationEntryCalculation("none", totalValue, "Miktar sıfır olduğundan fiyat hesaplanamıyor.") : new StationEntryCalculation("price", totalValue / quantityValue),
            _ => throw new ArgumentException("Tutar değişim türü geçersiz.")
        };
    }
}
