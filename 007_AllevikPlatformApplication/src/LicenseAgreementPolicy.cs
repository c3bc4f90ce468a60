/*
 * Normalizes and hashes license agreement texts, and checks that receipts accept the current set
 * of agreements.
 */
using System.Security.Cryptography;
using System.Text;

namespace Allevik.Platform.Application;

public sealed record LicenseAgreementDocument(string Type, string Version, string Sha256, string Text);
public sealed record LicenseAgreementReceipt(string Type, string Version, string Sha256, bool Accepted);

public static class LicenseAgreementRules
{
    // A fixed byte acceptance rule gives CRLF/LF sources the same hash everywhere.
    public static string Normalize(string text) => text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
    /// <summary>
    /// Produces the lowercase hex SHA-256 of the normalized text's UTF-8 bytes, so texts differing
    /// only in line endings or outer whitespace hash alike.
    /// </summary>
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normalize(text)))).ToLowerInvariant();
    public static string NewRegistrationNumber() => "WEB-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
    /// <summary>
    /// True only with exactly three documents and three non-null receipts of distinct types, where
    /// each document is matched by type, version and hash in an accepted receipt. A null list
    /// fails.
    /// </summary>
    public static bool Matches(IReadOnlyList<LicenseAgreementDocument> current, IReadOnlyList<LicenseAgreementReceipt>? receipts)
        => current.Count == 3 && receipts is not null && receipts.Count == 3
            && receipts.All(r => r is not null)
            && receipts.Select(r => r.Type).Distinct(StringComparer.Ordinal).Count() == 3
            && current.All(d => receipts.Any(r => r.Type == d.Type && r.Version == d.Version && r.Sha256 == d.Sha256 && r.Accepted));
}
