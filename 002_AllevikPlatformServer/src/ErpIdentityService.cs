using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// ERP users (dbo.Kullanicilar) and what they may do: program permissions from
/// dbo.KullaniciYetkileri (by the user's permission group when they have one, else by the user),
/// company and department access from dbo.KullaniciBolumYetki. Admins pass every check.
/// </summary>
internal sealed class ErpIdentityService(ErpDatabaseSettings settings, LegacyPasswordVerifier passwords)
{
    const string CustomerCardProgram = "4-1-1";
    const string CustomerMovementProgram = "4-2-5";

    async Task<List<Dictionary<string, object?>>> Read(string sql, CancellationToken ct, params (string, object?)[] args)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        return await SqlRowReader.Read(connection, null, sql, settings.CommandTimeoutSeconds, ct, args);
    }

    static ErpIdentity Identity(Dictionary<string, object?> row) => new(Convert.ToInt32(row["ID"]),
        Convert.ToString(row["KullaniciAdi"]) ?? "", Convert.ToString(row.GetValueOrDefault("AdiSoyadi")) ?? "",
        row.GetValueOrDefault("AdminYetki") is true,
        row.GetValueOrDefault("YetkiGrubuId") is { } group && Convert.ToInt32(group) > 0 ? Convert.ToInt32(group) : null,
        DefaultDepartmentCode: Convert.ToString(row.GetValueOrDefault("AktifBolum")) is { Length: > 0 } department ? department : null);

    internal async Task<ErpIdentity?> FindAsync(int id, CancellationToken ct = default)
    {
        var rows = await Read("SELECT * FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", id));
        return rows.Count == 1 ? Identity(rows[0]) : null;
    }

    /// <summary>
    /// Null for an unknown name or a wrong password. The stored key is compared in constant time.
    /// </summary>
    internal async Task<ErpIdentity?> AuthenticateAsync(string userName, string password, CancellationToken ct)
    {
        var rows = await Read("SELECT * FROM dbo.Kullanicilar WHERE KullaniciAdi=@name", ct, ("@name", userName.Trim()));
        if (rows.Count != 1) return null;
        byte[] stored = Encoding.UTF8.GetBytes(Convert.ToString(rows[0].GetValueOrDefault("ParolaKey")) ?? "");
        byte[] given = Encoding.UTF8.GetBytes(passwords.Encode(Convert.ToString(rows[0]["KullaniciAdi"])!, password));
        return stored.Length > 0 && CryptographicOperations.FixedTimeEquals(stored, given) ? Identity(rows[0]) : null;
    }

    internal async Task<bool> CanUseCompanyAsync(ErpIdentity user, string? company, CancellationToken ct)
    {
        if (user.Admin) return true;
        if (string.IsNullOrWhiteSpace(company)) return false;
        return (await Read("SELECT TOP(1) 1 x FROM dbo.KullaniciBolumYetki WHERE KullaniciId=@user AND SirketNo=@company AND YetkiVar=1",
            ct, ("@user", user.Id), ("@company", company))).Count > 0;
    }

    /// <summary>
    /// Operation is one of Oku, Ekle, Duzenle and Cikar; every one also needs Oku.
    /// </summary>
    internal async Task<bool> CustomerPermission(ErpIdentity user, string operation, CancellationToken ct, string program)
    {
        if (operation is not ("Oku" or "Ekle" or "Duzenle" or "Cikar")) throw new ArgumentException("Yetki işlemi geçersiz.");
        if (user.Admin) return true;
        var rows = await Read($"SELECT TOP(1) Oku,[{operation}] allowed FROM dbo.KullaniciYetkileri WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id",
            ct, ("@program", program), ("@group", user.GroupId ?? 0), ("@user", user.Id));
        return rows.Count == 1 && rows[0]["Oku"] is true && rows[0]["allowed"] is true;
    }

    /// <summary>
    /// The customer records the user sees in the company. Admins are unrestricted; others are
    /// limited to the departments granted to them there.
    /// </summary>
    internal async Task<CustomerAccess> CustomerScopeAsync(ErpIdentity user, string? company, CancellationToken ct)
    {
        if (!await CanUseCompanyAsync(user, company, ct)) throw new ErpAccessDeniedException();
        if (user.Admin) return new(true, [], [], []);
        var departments = await Read("SELECT DISTINCT BolumNo FROM dbo.KullaniciBolumYetki WHERE KullaniciId=@user AND SirketNo=@company AND YetkiVar=1 AND BolumNo IS NOT NULL ORDER BY BolumNo",
            ct, ("@user", user.Id), ("@company", company));
        return new(false, [], departments.Select(r => Convert.ToString(r["BolumNo"])!).ToArray(), []);
    }

    /// <summary>
    /// The customer scope for one program, which the user must be able to read.
    /// </summary>
    internal async Task<CustomerAccess> CustomersAsync(ErpIdentity user, string? company, CancellationToken ct, string program)
    {
        var access = await CustomerScopeAsync(user, company, ct);
        if (!await CustomerPermission(user, "Oku", ct, program)) throw new ErpAccessDeniedException();
        return access;
    }

    /// <summary>
    /// The session's user, who must use the session's company and read the program, with the
    /// customer scope it has there.
    /// </summary>
    internal async Task<(ErpIdentity User, CustomerAccess Access)> ReadAccessAsync(FormMenu menu, string program, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return (user, await CustomersAsync(user, menu.SirketNo, ct, program));
    }

    internal Task<bool> CanReadCustomerMovementsAsync(ErpIdentity user, CancellationToken ct) =>
        CustomerPermission(user, "Oku", ct, CustomerMovementProgram);

    /// <summary>
    /// existing false asks for adding a card, true for changing one.
    /// </summary>
    internal Task<bool> CanWriteCustomerAsync(ErpIdentity user, bool existing, CancellationToken ct) =>
        CustomerPermission(user, existing ? "Duzenle" : "Ekle", ct, CustomerCardProgram);

    internal Task<bool> CanDeleteCustomerAsync(ErpIdentity user, CancellationToken ct) =>
        CustomerPermission(user, "Cikar", ct, CustomerCardProgram);
}
