using System.Globalization;

namespace Allevik.Platform.Application;

public static class MobileReportRules
{
    /// <summary>
    /// A mobile report parameter's value by its declared .NET type: dates take Turkish or ISO text
    /// and default to today, numbers take invariant text and default to NULL, anything else is
    /// text. A value that does not read is an ArgumentException.
    /// </summary>
    public static object Value(string type, string? value, DateTime today)
    {
        var text = value?.Trim() ?? "";
        var invalid = new ArgumentException("Rapor parametre değeri geçersiz: " + text);
        return type switch
        {
            "System.DateTime" => text == "" ? today
                : DateTime.TryParse(text, CultureInfo.GetCultureInfo("tr-TR"), DateTimeStyles.None, out var d) || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : throw invalid,
            "System.Int32" => text == "" ? DBNull.Value : int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : throw invalid,
            "System.Decimal" => text == "" ? DBNull.Value : decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? m : throw invalid,
            "System.Double" => text == "" ? DBNull.Value : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : throw invalid,
            _ => value ?? ""
        };
    }
}
