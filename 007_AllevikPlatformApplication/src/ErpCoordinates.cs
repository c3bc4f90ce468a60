using System.Globalization;

namespace Allevik.Platform.Application;

public static class ErpCoordinates
{
    /// <summary>
    /// A coordinate as the mobile apps store it, with a decimal point or a decimal comma; blank or
    /// unreadable text gives the fallback.
    /// </summary>
    public static decimal Parse(string? text, decimal fallback) =>
        decimal.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value) ? value : fallback;
}
