using System.Globalization;
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class ProductionDefinitions
{
    /// <summary>
    /// Reads a screen's values by its field list into column values. Absent fields are left out and
    /// JSON null gives null; decimals take a number or invariant text, integers and numbers must fit
    /// an int, dates take ISO text, checkboxes booleans. A bad value or an unknown field is an
    /// ArgumentException naming it.
    /// </summary>
    internal static Dictionary<string, object?> Parse(IReadOnlyList<ProductionField> fields, IReadOnlyDictionary<string, JsonElement>? values)
    {
        var result = new Dictionary<string, object?>();
        if (values is null) return result;
        var known = fields.ToDictionary(f => f.Field, StringComparer.Ordinal);
        foreach (var (key, value) in values)
        {
            if (!known.TryGetValue(key, out var field)) throw new ArgumentException("Alan geçersiz: " + key);
            try
            {
                result[key] = value.ValueKind == JsonValueKind.Null ? null : field.Type switch
                {
                    "decimal" => decimal.Parse(value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText(), NumberStyles.Float, CultureInfo.InvariantCulture),
                    "integer" or "number" => value.GetInt32(),
                    "date" => value.GetDateTime(),
                    "checkbox" => value.GetBoolean(),
                    _ => value.GetString() ?? ""
                };
            }
            catch (Exception e) when (e is FormatException or InvalidOperationException or OverflowException) { throw new ArgumentException(field.Title + " değerini kontrol edin."); }
        }
        return result;
    }
}
