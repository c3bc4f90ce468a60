/*
 * Carries the caller's identity for an integration import, plus helpers that read loosely typed
 * row values and fingerprint any value.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record IntegrationImportContext(
    string Company,
    int CompanyId,
    int UserId,
    string LoginName,
    string UserName,
    string Department,
    CustomerAccess Access,
    string Program)
{
    internal string Scope => $"{UserId}:{CompanyId}:{Company}:{Program}";
}

internal static class IntegrationRecordValues
{
    internal static string S(IReadOnlyDictionary<string, object>? row, string key) =>
        Convert.ToString(row?.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// A null row, a missing key, null or DBNull all give 0. Any other value is converted with the
    /// invariant culture, so the string "1.5" gives 1.5m.
    /// </summary>
    internal static decimal N(IReadOnlyDictionary<string, object>? row, string key) =>
        row?.GetValueOrDefault(key) is null or DBNull
            ? 0m
            : Convert.ToDecimal(row[key], System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces 64 uppercase hex characters of the SHA-256 of the value's JSON, so values that
    /// serialize identically hash equally.
    /// </summary>
    internal static string Hash(object value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
