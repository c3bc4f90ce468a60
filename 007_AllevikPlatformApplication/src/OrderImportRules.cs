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

    static readonly string[] Imports = ["pano", "continuous", "xml3", "excel1", "excel2", "excel3", "excel4", "pool", "lantek", "rs", "rs5", "rsproduction"];

    /// <summary>
    /// The program (menu entry) of an order import, under the order import menu 2-2-7: "pano" is
    /// 2-2-7-1, "continuous" 2-2-7-2 and so on.
    /// </summary>
    public static string Program(string import)
    {
        var index = Array.IndexOf(Imports, import);
        return index >= 0 ? "2-2-7-" + (index + 1).ToString(CultureInfo.InvariantCulture) : throw new ArgumentException("Sipariş aktarım türü geçersiz.");
    }
}
