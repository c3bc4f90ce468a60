using System.Globalization;

namespace Allevik.Platform.Application;

public static class OrderImportRules
{
    /// <summary>
    /// Imported files write numbers the Turkish way, so "1.234,56" gives 1234.56; blank or
    /// unreadable text gives 0.
    /// </summary>
    public static decimal Number(string? text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out var value) ? value : 0m;
}
