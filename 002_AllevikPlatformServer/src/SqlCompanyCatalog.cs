using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The companies of the system database (dbo.Sirketler) and the business database each one
/// works in: its own database when DatabaseAyri is set, otherwise the shared business database,
/// which is the system database unless Database:SharedBusinessDatabase names another.
/// </summary>
internal sealed class SqlCompanyCatalog(ErpDatabaseSettings settings)
{
    internal async Task<IReadOnlyList<CompanyChoice>> ListAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT ID Id,SirketKodu Code,Adi Name,[Yıl] Year FROM dbo.Sirketler ORDER BY [Yıl] DESC,SirketKodu", settings.CommandTimeoutSeconds, ct);
        return rows.Select(r => new CompanyChoice(Convert.ToInt32(r["Id"]), Convert.ToString(r["Code"]) ?? "",
            Convert.ToString(r["Name"]) ?? "", r["Year"] is null ? null : Convert.ToInt32(r["Year"]))).ToArray();
    }

    /// <summary>
    /// The connection string of the company's business database and the company code. An unknown
    /// company, or one marked with its own database but naming none, is an InvalidOperationException.
    /// </summary>
    internal async Task<(string ConnectionString, string Code)> ResolveAsync(int id, CancellationToken ct)
    {
        var builder = new SqlConnectionStringBuilder(settings.SystemConnectionString);
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null, "SELECT ID,SirketKodu,DatabaseAyri,SqlDatabaseName FROM dbo.Sirketler WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", id));
        var row = rows.SingleOrDefault() ?? throw new InvalidOperationException("Şirket bulunamadı.");
        if (row["DatabaseAyri"] is true)
            builder.InitialCatalog = Convert.ToString(row["SqlDatabaseName"])?.Trim() is { Length: > 0 } own
                ? own : throw new InvalidOperationException("Şirket veritabanı adı eksik.");
        else if (!string.IsNullOrWhiteSpace(settings.SharedBusinessDatabase))
            builder.InitialCatalog = settings.SharedBusinessDatabase.Trim();
        return (builder.ConnectionString, Convert.ToString(row["SirketKodu"]) ?? "");
    }

    /// <summary>
    /// Opens the company's database once, so a company that cannot be reached is never chosen.
    /// </summary>
    internal async Task VerifyCompanyConnectionAsync(int id, CancellationToken ct)
    {
        var (connectionString, _) = await ResolveAsync(id, ct);
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
    }
}
