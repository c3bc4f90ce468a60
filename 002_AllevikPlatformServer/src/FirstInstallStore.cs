using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Allevik.Platform.Application;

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

    /// <summary>
    /// The first company with its defaults (StartupBootstrapper), made by an admin while the system
    /// database has none yet; after that the first install is closed (409).
    /// </summary>
    internal async Task<CompanyDefaultsResult> Complete(ErpIdentity user, FirstCompanyDefinition company, CompanyDefaultsProvisioner defaults,
        CompanyDefinitionCatalog fields, CancellationToken ct)
    {
        if (!user.Admin) throw new ErpAccessDeniedException();
        await using var c = new SqlConnection(settings.SystemConnectionString);
        await c.OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await FirstInstallCatalog.Lock(c, tx, 35, ct);
        var rows = await SqlRowReader.Read(c, tx, "SELECT COUNT(*) n FROM dbo.Sirketler WITH(UPDLOCK,HOLDLOCK)", settings.CommandTimeoutSeconds, ct);
        if (Convert.ToInt32(rows[0]["n"]) > 0)
            throw new CardRuleException("İlk kurulum tamamlanmış; şirket zaten tanımlı.", 409);
        var result = await defaults.Create(c, tx, company, user, fields, ct);
        await tx.CommitAsync(ct);
        Required = false;
        return result;
    }

    /// <summary>
    /// The database update: the scripts under Configuration/database-update/system run on the
    /// system database, those under .../company on every company database, in name order, each
    /// database in its own transaction. A company database that fails is rolled back and reported;
    /// the ones done before it stay, and the result is partial. Only an admin may run it.
    /// </summary>
    internal async Task<object> Update(ErpIdentity user, SqlCompanyCatalog companies, CancellationToken ct = default, Func<DatabaseUpdateProgress, Task>? progress = null)
    {
        if (!user.Admin) throw new ErpAccessDeniedException();
        var root = Path.Combine(AppContext.BaseDirectory, "Configuration", "database-update");
        string[] Scripts(string scope) => Directory.Exists(Path.Combine(root, scope)) ? Directory.GetFiles(Path.Combine(root, scope), "*.sql").Order(StringComparer.Ordinal).ToArray() : [];
        var list = await companies.ListAsync(ct);
        int total = list.Count + 1, done = 0;
        var failed = new List<string>();
        async Task Run(string connection, string scope, string label)
        {
            if (progress != null) await progress(new DatabaseUpdateProgress(label + " güncelleniyor", done, total));
            try
            {
                await using var c = new SqlConnection(connection);
                await c.OpenAsync(ct);
                await using var tx = (SqlTransaction)await c.BeginTransactionAsync(ct);
                foreach (var file in Scripts(scope))
                    foreach (var batch in System.Text.RegularExpressions.Regex.Split(await File.ReadAllTextAsync(file, ct), @"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase).Where(b => !string.IsNullOrWhiteSpace(b)))
                    {
                        await using var command = new SqlCommand(batch, c, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
                        await command.ExecuteNonQueryAsync(ct);
                    }
                await tx.CommitAsync(ct);
            }
            catch (SqlException ex) when (scope == "company")
            {
                failed.Add(label);
                if (progress != null) await progress(new DatabaseUpdateProgress(DatabaseUpdateErrors.Message(ex.Number, label), done, total, "error"));
            }
            catch (SqlException ex) { throw new DatabaseUpdateException(DatabaseUpdateErrors.Message(ex.Number, label), ex.Number); }
            done++;
        }
        await Run(settings.SystemConnectionString!, "system", "SystemDb");
        foreach (var company in list)
        {
            string connection;
            try { connection = (await companies.ResolveAsync(company.Id, ct)).ConnectionString; }
            catch (InvalidOperationException) { failed.Add(company.Code); done++; continue; }
            await Run(connection, "company", company.Code);
        }
        if (progress != null) await progress(new DatabaseUpdateProgress("Veritabanı güncellemesi tamamlandı", done, total, failed.Count == 0 ? "success" : "warning"));
        return new { partial = failed.Count > 0, updated = total - failed.Count, failed };
    }
}
