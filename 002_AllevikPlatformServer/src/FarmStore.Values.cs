using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed partial class FarmStore {
    /// <summary>
    /// Turns the card's JSON values into column values: numbers, booleans, ISO dates and text.
    /// The key and company columns are never taken from the request.
    /// </summary>
    static Dictionary<string, object?> Parse(string mode, Dictionary<string, JsonElement> input) {
        var values = new Dictionary<string, object?>();
        foreach (var (key, value) in input) {
            if (key is "Id" or "SirketKodu") throw new ArgumentException("Çiftlik kaydı geçersiz.");
            values[key] = value.ValueKind switch {
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                JsonValueKind.Number => value.TryGetInt32(out var number) ? number : value.GetDecimal(),
                JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
                JsonValueKind.String when DateTime.TryParseExact(value.GetString(), ["yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) => date,
                _ => value.ToString()
            };
        }
        return values;
    }
}
