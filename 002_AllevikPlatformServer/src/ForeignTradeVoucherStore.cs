using System.Globalization;

namespace Allevik.Platform.Server;

/// <summary>
/// Field readers over the foreign trade voucher rows (export and import vouchers and their
/// customer fields), as the voucher prints and checks read them.
/// </summary>
internal static class ForeignTradeVoucherStore
{
    /// <summary>
    /// A missing key or null reads as "", a number in the invariant culture.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// A missing key or null reads as 0.
    /// </summary>
    internal static decimal N(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0m, CultureInfo.InvariantCulture);
}
