/*
 * Checks and reads a company's integration settings for the SdrServiceUrl and VisionPlus services,
 * keeping the VisionPlus password encrypted with ASP.NET Core Data Protection while it is stored.
 * ValidateChanges checks the address fields and encrypts a new password before a change is saved.
 * Read loads the settings row and decrypts the password, so callers only see plain text. Protect
 * and Unprotect share the Purpose string, so a stored value can only be read back by a protector
 * created with that same purpose.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Allevik.Platform.Server;
internal static class FourIntegrationCompany {
    private const string Purpose = "Allevik.VisionPlus.CompanyPassword.v1";
    /// <summary>
    /// Only these keys are checked by Address in ValidateChanges, and the same column names are
    /// selected in Read.
    /// </summary>
    internal static readonly string[] AddressFields = ["SdrServiceUrl", "VisionPlusAuthServiceUrl", "VisionPlusCustomerServiceUrl", "VisionPlusItemServiceUrl", "VisionPlusSalesServiceUrl"];
    /// <summary>
    /// Accepts only absolute http or https URIs with no user info and no fragment, and throws
    /// ArgumentException for anything else.
    /// </summary>
    internal static Uri Address(string value) => !Uri.TryCreate(value,UriKind.Absolute,out var uri) || uri.Scheme is not("http"or"https") || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ? throw new ArgumentException("Entegrasyon servis adresi geçerli bir HTTP/HTTPS adresi olmalıdır.") : uri;
    internal static void ValidateChanges(Dictionary<string, object?> changes, IEnumerable<string> explicitKeys, IDataProtectionProvider? protection) {
        // Only keys listed in explicitKeys are checked, so values in changes that were not
        // explicitly sent pass through unchanged. Address values that are null, empty or not
        // strings are skipped.
        var fields = explicitKeys.ToHashSet(StringComparer.Ordinal);
        foreach (var key in AddressFields) if (fields.Contains(key) && changes.GetValueOrDefault(key) is string value && value.Length > 0) Address(value);
        if (!fields.Contains("VisionPlusPassword")||changes.GetValueOrDefault("VisionPlusPassword")is not string secret) return;
        if (secret.Length > 1000) throw new ArgumentException("VisionPlus parolası en fazla 1000 karakter olabilir.");
        // An empty string stays empty, which clears the stored password. Encrypting a non-empty
        // password needs a provider and throws InvalidOperationException without one.
        changes["VisionPlusPassword"] = secret == ""? "" : (protection??throw new InvalidOperationException("Parola koruması kullanılamıyor.")).CreateProtector(Purpose).Protect(secret);
    }
    /// <summary>
    /// Hashes the JSON of only the entries whose key starts with "VisionPlus" (ordinal,
    /// case-sensitive), so SdrServiceUrl never changes the result. The output is 64 uppercase hex
    /// characters from SHA-256.
    /// </summary>
    internal static string Version(Dictionary<string, object?> profile) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(profile.Where(pair=>pair.Key.StartsWith("VisionPlus",System.StringComparison.Ordinal)).ToDictionary(pair=>pair.Key,pair=>pair.Value))));
    internal static async Task<Dictionary<string, object?>> Read(SqlConnection system, BankContext context, int timeout, IDataProtectionProvider? protection, CancellationToken ct) {
        var rows = await SqlRowReader.Read(system, null, "SELECT SdrServiceUrl,VisionPlusAuthServiceUrl,VisionPlusCustomerServiceUrl,VisionPlusItemServiceUrl,VisionPlusSalesServiceUrl,VisionPlusUserName,VisionPlusPassword,VisionPlusCompany,VisionPlusBranch FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", timeout, ct, ("@id", context.CompanyId), ("@company", context.Company));
        // No matching row throws ErpAccessDeniedException. More than one matching row makes
        // SingleOrDefault throw.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();var stored=Convert.ToString(row.GetValueOrDefault("VisionPlusPassword"))??"";
        // A stored value that cannot be decrypted, for example after a key change, is reported as
        // a 409 CardRuleException that asks for the password to be saved again.
        try { row["VisionPlusPassword"]=stored==""? "" : protection!.CreateProtector(Purpose).Unprotect(stored);}
        catch(CryptographicException){throw new CardRuleException("VisionPlus parolasını şirket kartında yeniden kaydedin.",409);}
        return row;
    }
}
