using System.Globalization;

namespace Allevik.Platform.Application;

public sealed record ImportAmounts(decimal Gross, decimal Discount, decimal Net, decimal Tax, decimal Total);

public static class OrderImportRules
{
    /// <summary>
    /// A number from an import file: blank is 0, a comma is read as the decimal point and spaces
    /// are dropped. Text that is no number is refused.
    /// </summary>
    public static decimal Number(string text)
    {
        var value = (text ?? "").Replace(" ", "").Replace(',', '.');
        if (value.Length == 0) return 0;
        return decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number)
            ? number : throw new ArgumentException("Sayı okunamadı: " + text);
    }

    /// <summary>
    /// Unrounded line amounts: compounding discounts on quantity × price, VAT on the net.
    /// </summary>
    public static ImportAmounts Amounts(decimal quantity, decimal price, decimal vat, decimal[] discounts)
    {
        var gross = quantity * price;
        var net = discounts.Aggregate(gross, (rest, rate) => rest - rest * rate / 100m);
        var tax = net * vat / 100m;
        return new(gross, gross - net, net, tax, net + tax);
    }
}
