/*
 * Reads a company's bank integration credentials from its Sirketler row, matched on both record ID
 * and company code, and returns them together with the requested provider name. Only the
 * "erp-service" provider awaits the installed-license delegate and can carry the web-installation
 * flag.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;

internal static class BankLiveCredentialStore
{
    internal static async Task<BankLiveCredentials> Read(SqlConnection connection, BankContext context, int timeout, string provider, Func<CancellationToken, Task<string>> installedLicense, CancellationToken ct, bool webInstallation = false)
    {
        // A missing row (an ID and company code that do not match) raises ErpAccessDeniedException
        // instead of returning empty credentials.
        var row = (await SqlRowReader.Read(connection, null, "SELECT BankaEntegrasyonVsAppKey,BankaEntegrasyonVsSecret,BankaEntegrasyonEmail,BankaEntegrasyonSifre,BankaEntegrasyonApiKey,TicariUnvani,VNo,TckNo FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", timeout, ct, ("@id", context.CompanyId), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A missing or null column yields "", so every string property is non-null.
        string text(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
        var license = provider == "erp-service" ? await installedLicense(ct) : null;
        // TaxNo falls back to TckNo when VNo is blank or whitespace; for example, VNo "  " and
        // TckNo "123" gives "123".
        return new() { Provider = provider, Key = text("BankaEntegrasyonVsAppKey"), Secret = text("BankaEntegrasyonVsSecret"), Email = text("BankaEntegrasyonEmail"), Password = text("BankaEntegrasyonSifre"), ApiKey = text("BankaEntegrasyonApiKey"), CompanyName = text("TicariUnvani"), TaxNo = string.IsNullOrWhiteSpace(text("VNo")) ? text("TckNo") : text("VNo"), LicenseKey = license ?? "", WebInstallation = provider == "erp-service" && webInstallation };
    }
}
