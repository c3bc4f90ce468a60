using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The licence states kept in the system database (dbo.WebSoapLicenseState), one row per
/// licence, the state protected with the server's data protection keys so it cannot be edited
/// into a valid licence by hand.
/// </summary>
internal sealed class WebSoapLicenseStore(ErpDatabaseSettings settings, IDataProtectionProvider protection)
{
    readonly IDataProtector protector = protection.CreateProtector("Allevik.Platform.WebSoapLicenseState");

    /// <summary>
    /// The name a licence is known by in claims and decisions: a hash, so the key itself is not
    /// spread around.
    /// </summary>
    internal static string Handle(string id) => "L" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id)))[..32];

    async Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? transaction, SqlConnection connection, string sql, CancellationToken ct,
        params (string, object?)[] args) => await SqlRowReader.Read(connection, transaction, sql, settings.CommandTimeoutSeconds, ct, args);

    WebSoapLicenseState? State(Dictionary<string, object?>? row)
    {
        if (row?["Payload"] is not string payload) return null;
        // A payload that does not unprotect was not written by this server and counts as no state.
        try { return JsonSerializer.Deserialize<WebSoapLicenseState>(protector.Unprotect(payload)); }
        catch (CryptographicException) { return null; }
    }

    /// <summary>
    /// The state of a licence, by its id or its handle.
    /// </summary>
    internal async Task<WebSoapLicenseState?> Read(string idOrHandle, CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        var rows = await Rows(null, connection, "SELECT Payload FROM dbo.WebSoapLicenseState WHERE LicenseId=@id OR Handle=@id", ct, ("@id", idOrHandle));
        return State(rows.FirstOrDefault());
    }

    /// <summary>
    /// The licence chosen on the activation screen, if any.
    /// </summary>
    internal async Task<string?> SelectedLicense(CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        var rows = await Rows(null, connection, "SELECT TOP(1) LicenseId FROM dbo.WebSoapLicenseState WHERE Selected=1 ORDER BY UpdatedAt DESC", ct);
        return rows.Count == 0 ? null : Convert.ToString(rows[0]["LicenseId"]);
    }

    internal async Task<string?> CustomerName(string id, CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        var rows = await Rows(null, connection, "SELECT CustomerName FROM dbo.WebSoapLicenseState WHERE LicenseId=@id", ct, ("@id", id));
        return rows.Count == 0 ? null : Convert.ToString(rows[0]["CustomerName"]);
    }

    /// <summary>
    /// Reads the state under an update lock, lets change decide the new one and writes it, all in
    /// one transaction, so two servers never refresh one licence over each other.
    /// </summary>
    internal async Task<WebSoapLicenseState?> Update(string id, Func<WebSoapLicenseState?, Task<WebSoapLicenseState?>> change, CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var old = State((await Rows(transaction, connection, "SELECT Payload FROM dbo.WebSoapLicenseState WITH(UPDLOCK,HOLDLOCK) WHERE LicenseId=@id", ct, ("@id", id))).FirstOrDefault());
        var state = await change(old);
        if (state is not null && state != old)
            await Rows(transaction, connection,
                "UPDATE dbo.WebSoapLicenseState SET Payload=@payload,UpdatedAt=SYSUTCDATETIME() WHERE LicenseId=@id;" +
                "IF @@ROWCOUNT=0 INSERT dbo.WebSoapLicenseState(LicenseId,Handle,Payload,Selected,UpdatedAt) VALUES(@id,@handle,@payload,0,SYSUTCDATETIME())",
                ct, ("@id", id), ("@handle", Handle(id)), ("@payload", protector.Protect(JsonSerializer.Serialize(state))));
        await transaction.CommitAsync(ct);
        return state;
    }
}
