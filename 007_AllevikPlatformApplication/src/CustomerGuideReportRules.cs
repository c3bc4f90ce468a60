using System;
using System.Collections.Generic;
using System.Globalization;

namespace Allevik.Platform.Application;

public static class CustomerGuideReportRules
{
    /// <summary>
    /// The value under key as a number; missing, null and empty values count as 0.
    /// </summary>
    public static decimal Number(IReadOnlyDictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) switch { null or DBNull => 0m, string s when string.IsNullOrWhiteSpace(s) => 0m, var v => Convert.ToDecimal(v, CultureInfo.InvariantCulture) };
    /// <summary>
    /// The value under key as invariant text; missing and null values give an empty string.
    /// </summary>
    public static string Text(IReadOnlyDictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) switch { null or DBNull => "", var v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" };
}
