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
    /// <summary>
    /// A copy of the values with the location fields trimmed, a decimal comma read as a point and a
    /// blank location stored as 0.
    /// </summary>
    public static Dictionary<string, string> Normalize(IReadOnlyDictionary<string, string> values)
    {
        var result = values.ToDictionary(p => p.Key, p => p.Value);
        foreach (var key in new[] { "KonumLatitude", "KonumLongitude" })
            if (result.TryGetValue(key, out var value)) result[key] = string.IsNullOrWhiteSpace(value) ? "0" : value.Trim().Replace(',', '.');
        return result;
    }
}
