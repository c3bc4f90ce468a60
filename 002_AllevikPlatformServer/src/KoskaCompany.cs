using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The active company's Koska connection, kept on its company row in the system database. The
/// password is stored protected; the address is a setting of the row (point it at 127.0.0.1 to
/// reach a local service).
/// </summary>
internal static class KoskaCompany
{
    private const string Purpose = "Allevik.Koska.CompanyPassword.v1";

    private static async Task<Dictionary<string, object?>> Row(SqlConnection system, BankContext context, int timeout, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(system, null, "SELECT SirketAdi,KoskaServisAdresi,KoskaKullaniciAdi,KoskaSifre,KoskaMusteriNo FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", timeout, ct, ("@id", context.CompanyId), ("@company", context.Company));
        // A row of another company reads as access denied.
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    private static string S(Dictionary<string, object?> row, string key) => (Convert.ToString(row.GetValueOrDefault(key)) ?? "").Trim();

    /// <summary>What the screen shows: the Koska user, the customer number and whether a password is stored.</summary>
    internal static async Task<(string UserName, string CustomerNo, bool PasswordSet)> Metadata(SqlConnection system, BankContext context, int timeout, CancellationToken ct)
    {
        var row = await Row(system, context, timeout, ct);
        return (S(row, "KoskaKullaniciAdi"), S(row, "KoskaMusteriNo"), S(row, "KoskaSifre") != "");
    }

    /// <summary>
    /// The full connection with the password unprotected. With required set, a missing address,
    /// user, password or customer number is a rule error.
    /// </summary>
    internal static async Task<KoskaConnection> Read(SqlConnection system, BankContext context, int timeout, IDataProtectionProvider protection, CancellationToken ct, bool required)
    {
        var row = await Row(system, context, timeout, ct);
        var stored = S(row, "KoskaSifre");
        string password;
        try { password = stored == "" ? "" : protection.CreateProtector(Purpose).Unprotect(stored); }
        catch (CryptographicException) { throw new CardRuleException("Koska parolasını şirket kartında yeniden kaydedin.", 409); }
        var connection = new KoskaConnection(S(row, "KoskaServisAdresi"), S(row, "KoskaKullaniciAdi"), password, S(row, "KoskaMusteriNo"), S(row, "SirketAdi"));
        if (required && (connection.Address == "" || connection.UserName == "" || connection.Password == "" || connection.CustomerNo == ""))
            throw new CardRuleException("Koska bağlantı bilgileri şirket kartında eksik.", 409);
        return connection;
    }
}
