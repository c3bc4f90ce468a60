using System.Globalization;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Values for the not-null columns an import leaves unset when it creates a card, by table.
/// Customer cards take the customer card form's defaults ("true"/"false" as booleans, whole
/// numbers as numbers).
/// </summary>
internal static class PanoramaEntityDefaults
{
    internal static readonly IReadOnlyDictionary<string, Dictionary<string, object?>> Tables = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase)
    {
        ["Cariler"] = CustomerCardRules.Defaults().ToDictionary(pair => pair.Key, pair => Typed(pair.Value), StringComparer.OrdinalIgnoreCase)
    };

    private static object? Typed(string value) => bool.TryParse(value, out var flag) ? flag : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : value;
}
