/*
 * Turns arbitrary values into plain JSON-friendly shapes by recursing through them. Decimals
 * become invariant strings, dates become wall-clock strings with seven fraction digits, and enums
 * become their names. Dictionaries and sequences are walked element by element, and any other
 * object becomes a dictionary of its public properties under camelCase keys.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Allevik.Platform.Application
{
    public static class ErpImportPresentation
    {
        public static object? Value(object? value)
        {
            if (value == null) { return null; }
            if (value is decimal n) { return n.ToString(CultureInfo.InvariantCulture); }
            if (value is DateTime d) { return ErpJsonDates.WallClock(d).ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture); }
            // Strings are matched here, before the IEnumerable case, so they are not split into
            // arrays of characters.
            if (value is string || value.GetType().IsPrimitive) { return value; }
            if (value is Enum e) { return e.ToString(); }
            if (value is IDictionary dictionary) { return dictionary.Keys.Cast<object>().ToDictionary(k => Convert.ToString(k, CultureInfo.InvariantCulture)!, k => Value(dictionary[k])); }
            if (value is IEnumerable enumerable) { return enumerable.Cast<object?>().Select(Value).ToArray(); }
            return value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(p => JsonNamingPolicy.CamelCase.ConvertName(p.Name), p => Value(p.GetValue(value)));
        }
    }
}
