using System.Globalization;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads the arguments of the mobile report functions (MobilRaporFonksiyon rows).
/// </summary>
internal static class ModuleHelpers
{
    /// <summary>
    /// A date argument written as text: Turkish (dd.MM.yyyy) or invariant/ISO. Anything else is an
    /// ArgumentException naming the parameter.
    /// </summary>
    internal static DateTime TextArg(IReadOnlyDictionary<string, object?> row, string key)
    {
        var text = Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture)?.Trim() ?? "";
        if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out var date)
            || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return date;
        throw new ArgumentException("Rapor fonksiyonu " + key + " tarih olmalıdır.");
    }
}
