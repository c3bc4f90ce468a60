using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Allevik.Platform.Application;

/// <summary>
/// A stored row as invariant text, and the version token derived from it that save and delete
/// compare to detect a change made since the form was opened.
/// </summary>
public static class CardRecordValues
{
  public static Dictionary<string, string> Text(IReadOnlyDictionary<string, object?> row) =>
    row.ToDictionary(p => p.Key, p => p.Value is null or DBNull ? null : Convert.ToString(p.Value, CultureInfo.InvariantCulture));

  /// <summary>
  /// The same values in any key order give the same version.
  /// </summary>
  public static string Version(IReadOnlyDictionary<string, object?> row) =>
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
      Text(row).OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => new[] { p.Key, p.Value })))));
}
