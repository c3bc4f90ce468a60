namespace Allevik.Platform.Application;

public static class MaterialCardRules
{
    /// <summary>
    /// A card is in scope when the user is unrestricted, or its authority code and department are
    /// each empty or among the user's.
    /// </summary>
    public static bool InScope(bool unrestricted, IReadOnlyCollection<string> codes, IReadOnlyCollection<string> departments, string code, string department) =>
        unrestricted || (string.IsNullOrEmpty(code) || codes.Contains(code)) && (string.IsNullOrEmpty(department) || departments.Contains(department));

    /// <summary>
    /// SHA-256 (hex, 64 characters) of the values in ordinal key order, so the same values give the
    /// same fingerprint whatever their order.
    /// </summary>
    public static string Fingerprint(IReadOnlyDictionary<string, string> values) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            System.Text.Json.JsonSerializer.Serialize(values.OrderBy(p => p.Key, StringComparer.Ordinal)))));
}
