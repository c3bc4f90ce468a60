using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Versions and exact wire values of accounting records read for an edit or a report.
/// </summary>
internal sealed class AccountingVoucherStore
{
    /// <summary>
    /// SHA-256 hex of the value's JSON, so any changed field changes the version.
    /// </summary>
    internal static string Version(object? value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    /// <summary>
    /// Decimals become invariant-culture strings, for example 1234.5m becomes "1234.5" whatever the
    /// server culture, so no digit is lost in the browser.
    /// </summary>
    internal static Dictionary<string, object?> Exact(Dictionary<string, object?> row)
        => row.ToDictionary(p => p.Key, p => p.Value is decimal d ? d.ToString(CultureInfo.InvariantCulture) : p.Value);
}
