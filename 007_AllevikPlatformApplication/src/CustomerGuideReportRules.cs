using System.Globalization;

namespace Allevik.Platform.Application;

public static class CustomerGuideReportRules
{
    /// <summary>
    /// A missing, null or DBNull value reads as "".
    /// </summary>
    public static string Text(IReadOnlyDictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? "" : "";

    /// <summary>
    /// A missing, null or DBNull value reads as 0.
    /// </summary>
    public static decimal Number(IReadOnlyDictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0m;
}
