using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Versions of company records read for an edit.
/// </summary>
internal static class CompanyCreditCardStore
{
    /// <summary>
    /// SHA-256 hex of the value's JSON, so any changed field changes the version.
    /// </summary>
    internal static string Version(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
