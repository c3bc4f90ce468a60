using System.Globalization;

namespace Allevik.Platform.Application;

public static class CustomerLocationRules
{
    /// <summary>
    /// A blank location is allowed (stored as 0). Otherwise KonumLatitude must be an invariant
    /// number within ±90 and KonumLongitude within ±180.
    /// </summary>
    public static void Validate(string key, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var limit = key == "KonumLatitude" ? 90m : 180m;
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number) || Math.Abs(number) > limit)
            throw new CardRuleException((key == "KonumLatitude" ? "Enlem" : "Boylam") + " ±" + limit.ToString(CultureInfo.InvariantCulture) + " arasında sayı olmalı.", 400);
    }
}
