using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Application;

/// <summary>
/// A mobile record sent back for a change: Id 0 is new, Version the one the screen listed, Scope
/// the session it was opened under; Values are the edited columns, raw until read.
/// </summary>
public sealed record MobileSave(int Id, string Scope, string Version, Dictionary<string, JsonElement>? Values = null);

/// <summary>
/// A route (rut) change of one salesperson: add puts Points on Day for the weeks set in Weeks
/// (four entries), remove drops the route rows Ids from the list whose Version the screen showed.
/// </summary>
public sealed record MobileRouteChange(string Scope, string Version, string Salesperson, int Day, bool[] Weeks, MobileRoutePoint[] Points, int[] Ids);

/// <summary>
/// A customer on a route, and its branch code (empty for the customer itself).
/// </summary>
public sealed record MobileRoutePoint(string CustomerCode, string BranchCode);

/// <summary>
/// An order line's base quantity and its material's measures.
/// </summary>
public sealed record MobileMeasureLine(decimal Quantity, string Unit, decimal Volume, decimal Height, decimal Width, decimal Length, decimal Unit2Factor, decimal GrossKg, decimal Unit2GrossKg);

public static class MobileFieldSales
{
    public static readonly string[] Days = ["Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"];

    /// <summary>
    /// The program whose rights guard each mobile list. Planning (15-2-3) is the one code the
    /// files name; the others follow it in the same 15 menu and are guesses. An unknown kind is
    /// refused.
    /// </summary>
    public static string Program(string kind) => kind switch
    {
        "routes" => "15-1-1",
        "bans" => "15-1-2",
        "approvals" => "15-2-1",
        "collections" => "15-2-2",
        "reports" => "15-3-1",
        "queries" => "15-3-2",
        _ => throw new ArgumentException("Liste türü geçersiz.")
    };

    /// <summary>The ban targets on the stock side, as the ban lookup reads them (types 0-6).</summary>
    public static readonly object[] StockTypes =
    [
        new { id = 0, name = "Malzeme" }, new { id = 1, name = "Malzeme Grubu" }, new { id = 2, name = "Malzeme Kategorisi" },
        new { id = 3, name = "Malzeme Alt Kategorisi" }, new { id = 4, name = "Özel Kod 1" }, new { id = 5, name = "Özel Kod 2" },
        new { id = 6, name = "Özel Kod 3" }
    ];

    /// <summary>
    /// The ban targets on the customer side with a lookup (types 0-6 and 13); the free-text types
    /// 7-12 are named nowhere and are not offered.
    /// </summary>
    public static readonly object[] CustomerTypes =
    [
        new { id = 0, name = "Cari" }, new { id = 1, name = "Özel Kod 1" }, new { id = 2, name = "Özel Kod 2" },
        new { id = 3, name = "Özel Kod 3" }, new { id = 4, name = "Özel Kod 4" }, new { id = 5, name = "Özel Kod 5" },
        new { id = 6, name = "Cari Grubu" }, new { id = 13, name = "Cari Alt Grubu" }
    ];

    /// <summary>
    /// A branch code as routes store it: trimmed, empty for none.
    /// </summary>
    public static string Branch(string? code) => (code ?? "").Trim();

    /// <summary>
    /// Remove needs the listed version and the ids; add needs a salesperson, a day 1-7, four week
    /// flags with at least one set and 1 to 1000 points with a customer code.
    /// </summary>
    public static void ValidateRoute(MobileRouteChange input, bool remove)
    {
        if (input is null || string.IsNullOrWhiteSpace(input.Salesperson)) throw new ArgumentException("Plasiyer seçin.");
        if (remove)
        {
            if (string.IsNullOrEmpty(input.Version) || input.Ids is not { Length: > 0 and <= 1000 }) throw new ArgumentException("Çıkarılacak rut satırlarını seçin.");
            return;
        }
        if (input.Day is < 1 or > 7) throw new ArgumentException("Rut günü geçersiz.");
        if (input.Weeks is not { Length: 4 } || !input.Weeks.Any(w => w)) throw new ArgumentException("En az bir hafta seçin.");
        if (input.Points is not { Length: > 0 and <= 1000 } || input.Points.Any(p => p is null || string.IsNullOrWhiteSpace(p.CustomerCode))) throw new ArgumentException("Rut için cari seçin.");
    }

    /// <summary>
    /// Volume in dm³ and gross weight in kg of a line. Volume is the unit volume, or else height ×
    /// width × length in the material's measure unit (mm, cm or m) converted to dm³. Weight is the
    /// first unit's gross kg, or else the second unit's spread over its factor.
    /// </summary>
    public static (decimal Volume, decimal Weight) Measure(MobileMeasureLine line)
    {
        decimal cube = line.Height * line.Width * line.Length * (line.Unit.Trim().ToLowerInvariant() switch { "mm" => 0.000001m, "cm" => 0.001m, "m" => 1000m, _ => 1m });
        decimal volume = line.Quantity * (line.Volume > 0 ? line.Volume : cube);
        decimal weight = line.GrossKg > 0 ? line.Quantity * line.GrossKg : line.Unit2Factor > 0 ? line.Quantity * line.Unit2GrossKg / line.Unit2Factor : 0;
        return (volume, weight);
    }

    /// <summary>
    /// The columns a customer/product ban (ST_TABLO_CARIURUNYASAK) change writes: the sent values
    /// laid over the stored row, numbers and dates read invariantly. The keys, company, period and
    /// editor stamps are the store's and can't be sent; the table schema checks the rest.
    /// </summary>
    public static Dictionary<string, object?> BanValues(MobileSave input, IReadOnlyDictionary<string, object?>? old)
    {
        var values = new Dictionary<string, object?>();
        foreach (var (key, value) in input.Values ?? [])
        {
            if (key.ToUpperInvariant() is "ID" or "FIRMANR" or "DONEMNR" or "DUZENLEYEN" or "DUZENLEMEZAMANI") throw new ArgumentException("Alan değiştirilemez: " + key);
            values[key] = value.ValueKind switch
            {
                JsonValueKind.Null => null,
                JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
                JsonValueKind.Number => value.GetDecimal(),
                JsonValueKind.String when old?.GetValueOrDefault(key) is DateTime && DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) => date,
                JsonValueKind.String => value.GetString(),
                _ => throw new ArgumentException("Alan değeri geçersiz: " + key)
            };
        }
        if (values.Count == 0) throw new ArgumentException("Yasak bilgilerini girin.");
        return values;
    }
}
