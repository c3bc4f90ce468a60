using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Allevik.Platform.Server;

/// <summary>
/// Whether the platform's first install is still open: the system database has no company yet.
/// Refresh reads it again.
/// </summary>
internal sealed class FirstInstallStore(ErpDatabaseSettings settings, FirstInstallCatalog catalog, ILogger<FirstInstallStore> logger)
{
    internal static int CurrentYear => DateTime.Today.Year;
    internal FirstInstallCatalog Catalog => catalog;
    internal bool Required { get; private set; }

    internal async Task Refresh(CancellationToken ct)
    {
        await using var c = new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT CASE WHEN OBJECT_ID(N'dbo.Sirketler') IS NULL OR NOT EXISTS(SELECT 1 FROM dbo.Sirketler) THEN 1 ELSE 0 END Required", settings.CommandTimeoutSeconds, ct);
        Required = Convert.ToInt32(rows[0]["Required"]) == 1;
        if (Required) logger.LogInformation("Web App first install is still open.");
    }
}
