namespace Allevik.Platform.Server;

/// <summary>
/// Field readers over dekont voucher rows.
/// </summary>
internal static class DekontStore
{
    /// <summary>
    /// Only a stored true counts; null or a missing column reads as false.
    /// </summary>
    internal static bool B(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is true;
}
