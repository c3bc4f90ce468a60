/*
 * Each Tick runs under the updater lease, records a heartbeat and moves the single pending manual
 * run on by at most one step. A run in Requested goes through Admit, which checks the signed
 * manifest and the licence's version rights, stores the manifest in the run's PolicySnapshot and
 * starts the logout warning. A run in WaitingForLogout goes through Install only once
 * ExpireManualSessions reports true. Install reads the manifest back from that snapshot and uses a
 * stage counter to choose between rolling back and asking for local recovery. Every state change
 * goes through store.State.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// One pass of the updater (`--automatic-update-tick`): holds the updater lease, reports its
/// heartbeat, carries the admin's manual request through check, logout notice, download, drain,
/// backup, file switch, migration and health check, and queues the result mails.
/// </summary>
internal sealed class AutomaticUpdateAgent(ErpDatabaseSettings settings, IConfiguration configuration, AutomaticUpdateStore store, SqlCompanyCatalog companies, AutomaticUpdateHost host, string hostFile)
{
    /// <summary>
    /// RequestManual refuses agents below protocol 3 (five-minute logout notice).
    /// </summary>
    internal const int Protocol = 3;
    /// <summary>
    /// The signed manifest at ManifestUrl; Signature is ECDSA/SHA-256 over Version, PublishedAt
    /// (round-trip text), Package and Sha256 joined by line feeds.
    /// </summary>
    internal sealed record Manifest(string Version, DateTimeOffset PublishedAt, string Package, string Sha256, string Signature);

    /// <summary>
    /// A null lease means another agent holds the updater lease, and this tick does nothing. The
    /// lease is disposed when the tick ends. This method always returns 0.
    /// </summary>
    internal async Task<int> Tick(CancellationToken ct)
    {
        await using var lease = await store.Lease(ct);
        if (lease is null) return 0;
        // The heartbeat records the time and this agent's protocol and clears the last agent
        // error.
        await store.Execute("UPDATE dbo.WebUpdatePolicy SET LastAgentAt=SYSUTCDATETIME(),AgentProtocol=@protocol,LastAgentError=NULL WHERE Id=1", ct, ("@protocol", Protocol));
        // Other statuses are left alone. A waiting run is installed only after
        // ExpireManualSessions returns true, so the install can start on a later tick than the one
        // that saw the status.
        if (await store.PendingManual(ct) is { } run)
        {
            var id = (Guid)run["Id"];
            if (Equals(run["Status"], "Requested")) await Admit(id, ct);
            else if (Equals(run["Status"], "WaitingForLogout") && await store.ExpireManualSessions(id, ct)) await Install(lease, id, ct);
        }
        // Completed results are queued on every tick, whether or not a run was pending.
        await store.QueueCompleted(ct);
        return 0;
    }

    /// <summary>
    /// A newer signed version inside the licence's update period starts the logout notice;
    /// otherwise the request ends as NoUpdate, Blocked or Failed.
    /// </summary>
    async Task Admit(Guid id, CancellationToken ct)
    {
        // Admit records each failure as a run state, except cancellation, which propagates.
        try
        {
            var manifest = await Check((await store.Policy(ct)).Policy, ct);
            if (!AutomaticUpdatePackage.IsNewer(manifest.Version, host.Installed())) { await store.State(id, "NoUpdate", "Kurulu sürüm güncel: " + host.Installed(), ct); return; }
            // An unreadable licence end date throws the denied exception, so the run ends as
            // Blocked rather than Failed.
            var end = await new AutomaticUpdateEntitlement(settings, configuration, host).Read(ct) ?? throw new AutomaticUpdateVersionDeniedException("Lisansın versiyon güncelleme tarihi okunamadı.");
            var decision = AutomaticUpdateVersionRights.Evaluate(end, DateTimeOffset.UtcNow, manifest.PublishedAt, TimeSpan.FromMinutes(5));
            if (!decision.Allowed) throw new AutomaticUpdateVersionDeniedException(decision.Reason);
            // JSON_QUERY stores the manifest as a JSON object rather than an escaped string.
            // Install later deserializes the "manifest" property from this snapshot.
            await store.Execute("UPDATE dbo.WebUpdateRun SET Version=@version,PolicySnapshot=JSON_MODIFY(JSON_MODIFY(JSON_MODIFY(PolicySnapshot,'$.versionUpdateEnd',@end),'$.publishedAt',@published),'$.manifest',JSON_QUERY(@manifest)) WHERE Id=@id",
                ct, ("@id", id), ("@version", manifest.Version), ("@end", end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("@published", manifest.PublishedAt.ToString("O", CultureInfo.InvariantCulture)), ("@manifest", JsonSerializer.Serialize(manifest, AutomaticUpdateStore.Json)));
            // The deadline from BeginManualWarning is shown to users as HH:mm UTC.
            var deadline = await store.BeginManualWarning(id, ct);
            await store.State(id, "WaitingForLogout", $"Sürüm {manifest.Version} kurulacak; oturumlar {deadline:HH:mm} (UTC) sonrasında kapatılacak.", ct);
        }
        catch (AutomaticUpdateVersionDeniedException denied) { await store.State(id, "Blocked", denied.Message, ct); }
        catch (Exception error) when (error is not OperationCanceledException) { await store.State(id, "Failed", "Güncelleme kontrolü tamamlanamadı. " + AutomaticUpdateCommand.FailureReason(error), ct); }
    }

    async Task<Manifest> Check(AutomaticUpdatePolicy policy, CancellationToken ct)
    {
        // Without a manifest URL or a public key, the check fails with a 400 card rule error.
        if (policy.ManifestUrl.Length == 0 || policy.PublicKeyPem.Length == 0) throw new CardRuleException("Güncelleme adresi ve açık imza anahtarı tanımlanmamış.", 400);
        using var key = ECDsa.Create();
        key.ImportFromPem(policy.PublicKeyPem);
        // An empty or missing pin skips this check. Otherwise the hex SHA-256 of the key's
        // SubjectPublicKeyInfo must equal the pin, ignoring case.
        if (host.Settings.PublisherKeySha256 is { Length: > 0 } pin && !Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo())).Equals(pin, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Açık imza anahtarı güncelleyicideki yayıncı anahtarıyla uyuşmuyor.");
        // Redirects are refused, the timeout is 30 seconds and the response is capped at 1 << 20 =
        // 1,048,576 bytes.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30), MaxResponseContentBufferSize = 1 << 20 };
        var manifest = await client.GetFromJsonAsync<Manifest>(policy.ManifestUrl, AutomaticUpdateStore.Json, ct) ?? throw new FormatException("Güncelleme bildirimi boş.");
        // PublishedAt uses the round-trip "O" format and the fields are joined by line feeds, so
        // this text must match the signed bytes exactly. A bad base64 signature throws, and Admit
        // records it as Failed.
        var signed = string.Join('\n', manifest.Version, manifest.PublishedAt.ToString("O", CultureInfo.InvariantCulture), manifest.Package, manifest.Sha256);
        if (!key.VerifyData(Encoding.UTF8.GetBytes(signed), Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256)) throw new CryptographicException("Güncelleme bildiriminin imzası geçersiz.");
        return manifest;
    }

    /// <summary>
    /// A failure before the file switch leaves the site as it was (Failed); after it the files
    /// are restored (Failed); from the migration on, the databases may have changed and the run
    /// waits for local recovery (NeedsAttention).
    /// </summary>
    async Task Install(SqlConnection lease, Guid id, CancellationToken ct)
    {
        // Reads the version and the snapshot that Admit wrote.
        var row = (await store.Read("SELECT Version,PolicySnapshot FROM dbo.WebUpdateRun WHERE Id=@id", ct, ("@id", id))).Single();
        var version = (string)row["Version"];
        Manifest manifest;
        using (var snapshot = JsonDocument.Parse((string)row["PolicySnapshot"])) manifest = snapshot.RootElement.GetProperty("manifest").Deserialize<Manifest>(AutomaticUpdateStore.Json)!;
        // 0 means the files are not yet switched, 1 means switched and 2 means migration has
        // started. The catch below decides recovery from this value.
        var stage = 0;
        try
        {
            await store.State(id, "Downloading", "Güncelleme paketi indiriliyor.", ct);
            await Download(manifest, id, ct);
            await store.State(id, "Draining", "Sürmekte olan işlemler tamamlanıyor.", ct);
            await host.Drain(id, ct);
            await store.State(id, "BackingUp", "Yedekler alınıyor ve doğrulanıyor.", ct);
            var backups = await Backup(id, ct);
            // The lease is checked again before any files are touched, since the download and
            // backups can take a long time.
            await store.AssertLease(lease, ct);
            await store.State(id, "Preparing", "Uygulama dosyaları hazırlanıyor.", ct, backups);
            host.Prepare(id); host.Offline(id); await host.Pool(false, ct);
            // The stage is set before Switch, so a Switch that throws partway is still restored.
            stage = 1; host.Switch(id);
            await store.State(id, "Migrating", "Veritabanı güncelleniyor.", ct);
            // The stage is set before Migrate, so any failure from here on is treated as a
            // possible database change.
            stage = 2; await host.Migrate(id, hostFile, ct);
            AutomaticUpdateHost.Atomic(host.Release, new { version, runId = id, database = "Web App" });
            host.Clear(id); await host.Pool(true, ct);
            await store.State(id, "HealthChecking", "Uygulama başlatılıyor ve kontrol ediliyor.", ct);
            await host.Health(id, version, ct);
            await store.State(id, "Succeeded", "Sürüm " + version + " kuruldu.", ct);
            host.CleanupSucceeded(id);
        }
        catch (Exception error)
        {
            var reason = AutomaticUpdateCommand.FailureReason(error);
            // After migration, nothing is rolled back. The state is written with
            // CancellationToken.None, so it is recorded even when ct was cancelled.
            if (stage == 2) { await store.State(id, "NeedsAttention", "Veritabanı güncellemesi sonrası hata; yerel kurtarma gerekir. " + reason, CancellationToken.None); return; }
            try
            {
                // Files are restored and the pool is restarted only after a switch. Clear runs at
                // both stage 0 and stage 1.
                if (stage == 1) host.Restore(id);
                host.Clear(id);
                if (stage == 1) await host.Pool(true, CancellationToken.None);
                await store.State(id, "Failed", "Güncelleme geri alındı. " + reason, CancellationToken.None);
            }
            catch (Exception cleanup) { await store.State(id, "NeedsAttention", "Güncelleme geri alınamadı; yerel kurtarma gerekir. " + AutomaticUpdateCommand.FailureReason(cleanup), CancellationToken.None); }
        }
    }

    /// <summary>
    /// The package is fetched like the manifest (HTTPS, or HTTP to this machine), checked against
    /// the signed SHA-256 and unpacked into the run's next folder.
    /// </summary>
    async Task Download(Manifest manifest, Guid id, CancellationToken ct)
    {
        // A relative Package resolves against the manifest URL, and an absolute Package replaces
        // it.
        var uri = new Uri(new Uri((await store.Policy(ct)).Policy.ManifestUrl), manifest.Package);
        // Plain http is accepted only for a loopback host.
        if (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback)) throw new ArgumentException("Paket adresi HTTPS veya yerel HTTP olmalıdır.");
        // The zip is named by the run id in "N" format, which is 32 hex digits without hyphens.
        var zip = Path.Combine(host.Settings.StateRoot, id.ToString("N") + ".zip");
        using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(30) })
        using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // A missing Content-Length header is passed as 0.
            AutomaticUpdatePackage.EnsureSpace(host.Settings.StateRoot, response.Content.Headers.ContentLength ?? 0);
            await using var file = File.Create(zip);
            await response.Content.CopyToAsync(file, ct);
        }
        // The hash is computed over the saved file, so a mismatch throws before anything is
        // extracted.
        await using (var read = File.OpenRead(zip))
            if (!Convert.ToHexString(await SHA256.HashDataAsync(read, ct)).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase)) throw new CryptographicException("Paket özeti imzalı bildirimle uyuşmuyor.");
        // The zip is deleted only after extraction succeeds.
        System.IO.Compression.ZipFile.ExtractToDirectory(zip, host.Next(id));
        File.Delete(zip);
    }

    /// <summary>
    /// A verified copy-only backup of the system database and of every company database, each
    /// database once, into SqlBackupDirectory; returns the list stored as the run's BackupInfo.
    /// </summary>
    async Task<string> Backup(Guid id, CancellationToken ct)
    {
        // The system database is backed up first, then each company's database.
        var targets = new List<(string Connection, int? Company)> { (settings.SystemConnectionString!, null) };
        foreach (var company in await companies.ListAsync(ct)) targets.Add(((await companies.ResolveAsync(company.Id, ct)).ConnectionString, company.Id));
        var done = new List<(string Server, string Database, int? Company, string File)>();
        foreach (var (connection, company) in targets)
        {
            var builder = new SqlConnectionStringBuilder(connection);
            // Targets are matched by server and database name, ignoring case, so companies sharing
            // a database are backed up once, under the first company listed.
            if (done.Any(d => d.Server.Equals(builder.DataSource, StringComparison.OrdinalIgnoreCase) && d.Database.Equals(builder.InitialCatalog, StringComparison.OrdinalIgnoreCase))) continue;
            var file = Path.Combine(host.Settings.SqlBackupDirectory, AutomaticUpdateBackupName.Create(builder.DataSource, builder.InitialCatalog, id));
            await using var c = new SqlConnection(connection);
            var scope = company is null ? UpdateSqlScope.SystemDb : UpdateSqlScope.CompanyDb;
            await AutomaticUpdateSqlDiagnostics.Open(c, scope, company, ct);
            // COPY_ONLY leaves the database's regular backup sequence unchanged. INIT overwrites
            // an existing file, and VERIFYONLY rereads the file and checks it against its
            // checksums.
            await AutomaticUpdateSqlDiagnostics.Run(scope, UpdateSqlOperation.Query, company, () => SqlRowReader.Read(c, null,
                "DECLARE @db sysname=DB_NAME(); BACKUP DATABASE @db TO DISK=@file WITH COPY_ONLY,CHECKSUM,INIT; RESTORE VERIFYONLY FROM DISK=@file WITH CHECKSUM;", 0, ct, ("@file", file)));
            done.Add((builder.DataSource, builder.InitialCatalog, company, file));
        }
        // Each entry records server, database, company (null for the system database) and file.
        return JsonSerializer.Serialize(done.Select(d => new { server = d.Server, database = d.Database, company = d.Company, file = d.File }), AutomaticUpdateStore.Json);
    }
}
