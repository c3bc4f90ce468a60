/*
 * Validates option-set input: group names must be non-empty, extra prices must parse as decimals,
 * and only one default may be set.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Allevik.Platform.Application;

public static class MaterialOptionSetRules
{
    public const string Program = "1-1-15";
    public const int DefaultCurrency = 1;

    public static string GroupName(string name)
    {
        return !string.IsNullOrEmpty(name) ? name :
            throw new CardRuleException("Özellik opsiyon grubu başlığı girilmemiş.", 400);
    }

    /// <summary>
    /// Only a sign and a decimal point are allowed under invariant culture, so "1,5", thousands
    /// separators and exponents throw.
    /// </summary>
    public static decimal Price(string text)
    {
        if (string.IsNullOrEmpty(text))
            return decimal.Zero;

        return decimal.TryParse(text,
            NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var price)
            ? price
            : throw new CardRuleException("Ek fiyat için geçerli bir ondalık değer girin.", 400);
    }

    /// <summary>
    /// Keeps only the first true, lazily; for example, false, true, true yields false, true, false.
    /// </summary>
    public static IEnumerable<bool> Defaults(IEnumerable<bool> values)
    {
        bool assigned = false;
        foreach (var value in values)
        {
            yield return value && !assigned;
            assigned |= value;
        }
    }
}
