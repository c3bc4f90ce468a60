using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Record versions for optimistic checks: a screen is sent the version of what it opened and
/// hands it back on write; equal JSON gives an equal 64-character hex version.
/// </summary>
internal static class SectoralDefinitionStore
{
    internal static string Version(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
}
