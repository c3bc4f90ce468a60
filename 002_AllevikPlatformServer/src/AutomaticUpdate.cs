/*
 * Runs the web app's automatic-update commands from the command line and reads the license and
 * configuration those commands need. Run takes the host file named after --update-host, loads it,
 * moves the working directory to its state root and then runs one of three paths: a scheduled
 * tick, the migration step of an authorized run, or a recovery confirmed by a local administrator.
 * If any path fails, the error goes to a rotating JSON-lines log and to the update policy row, and
 * the process exits with 2. Configuration is built from web.config environment variables and
 * appsettings files. The entitlement reader gets the version-update end date from the licensing
 * service.
 */
using System.Data;
using System.Net.Http;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Allevik.Platform.Application;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Globalization;
using System.Net.Http.Json;
using System.Buffers;
using System.Runtime.Versioning;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

static class AutomaticUpdateBackupName
{
    /// <summary>
    /// Builds the backup file name from a cleaned database name, the run id and a short hash of
    /// server and database.
    /// </summary>
    internal static string Create(string server, string database, Guid run)
    {
        // Any character that is not a letter, digit, '-' or '_' becomes '_'. The result is cut to
        // 64 characters and edge underscores are trimmed, so "Acme Ltd." becomes "Acme_Ltd".
        var sanitized = new string(database.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').Take(64).ToArray()).Trim('_');
        if (sanitized.Length == 0) sanitized = "Database";
        // The first 16 hex characters of the SHA-256 hash tell apart backups of the same database
        // name on different servers.
        var serverIdentity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{server}\n{database}"))).Substring(0, 16);
        return $"AllevikWeb-{sanitized}-{run:N}-{serverIdentity}.bak";
    }
}

static class AutomaticUpdateCommand
{
/// <summary>
/// Only the two domain exceptions pass their own message through. Any other error is reduced to its
/// type name, plus the HTTP status or the SQL number and diagnostics when present.
/// </summary>
internal static string FailureReason(Exception error) => error switch
{
    AutomaticUpdateVersionDeniedException permission => permission.Message,
    CardRuleException rule => rule.Message,
    _ => $"Hata türü: {error.GetType().Name}" + (error is HttpRequestException { StatusCode: { } status } ? $" · HTTP {(int)status}" : "") + (error is SqlException sql ? $" · SQL {sql.Number}{AutomaticUpdateSqlDiagnostics.Describe(sql)}" : "")
};
    internal static async Task<int> Run(string[] args, IConfiguration config, ErpDatabaseSettings settings)
{
// This stays null until the host loads, so an error before that point skips the state-root error
// log.
AutomaticUpdateHost? failureHost = null;
try
{
var hostArgument=Array.IndexOf(args,"--update-host");
if(hostArgument<0||hostArgument+1>=args.Length)throw new ArgumentException("Güncelleyici sunucu tanımı verilmedi.");
// From here on, relative paths resolve against the host's state root.
var hostPath=Path.GetFullPath(args[hostArgument+1]);var host=AutomaticUpdateHost.Load(hostPath);failureHost=host;Directory.SetCurrentDirectory(host.Settings.StateRoot);
var store=new AutomaticUpdateStore(settings);var companies=new SqlCompanyCatalog(settings);
if(args.Contains("--automatic-update-tick"))return await new AutomaticUpdateAgent(settings,config,store,companies,host,hostPath).Tick(CancellationToken.None);
var migrateArgument=Array.IndexOf(args,"--automatic-update-migrate");
if(migrateArgument>=0){
var run=Guid.Parse(args[migrateArgument+1]);
// Migration only continues for a run whose row is still in the 'Migrating' status.
var rows=await store.Read("SELECT AuthorizedBy,PolicySnapshot FROM dbo.WebUpdateRun WHERE Id=@id AND Status='Migrating'",default,("@id",run));
// The database row, the marker file and the site's app_offline.htm page must all exist before
// maintenance may proceed.
if(rows.Count!=1||!File.Exists(host.Marker)||!File.Exists(Path.Combine(host.Settings.SiteRoot,"app_offline.htm")))throw new ArgumentException("Yetkilendirilmiş bakım işlemi bulunamadı.");
using var marker=JsonDocument.Parse(File.ReadAllText(host.Marker));
if(marker.RootElement.GetProperty("runId").GetGuid()!=run)throw new ArgumentException("Bakım kimliği uyuşmuyor.");
using(var rights=JsonDocument.Parse((string)rows[0]["PolicySnapshot"])){
// The rights are checked again from the policy snapshot saved on the run. A missing or badly
// formatted end date or published time is treated as a denial.
if(!rights.RootElement.TryGetProperty("versionUpdateEnd",out var endElement)||!DateOnly.TryParseExact(endElement.GetString(),"yyyy-MM-dd",out var end)||!rights.RootElement.TryGetProperty("publishedAt",out var publishedElement))throw new AutomaticUpdateVersionDeniedException("Versiyon güncelleme tarihi kanıtı eksik.");
// TimeSpan.Zero gives no grace period when the end date is compared with the current time.
var decision=AutomaticUpdateVersionRights.Evaluate(end,DateTimeOffset.UtcNow,publishedElement.GetDateTimeOffset(),TimeSpan.Zero);if(!decision.Allowed)throw new AutomaticUpdateVersionDeniedException(decision.Reason);
}
// The authorizing user is read again, and the update goes ahead only if that user is still an
// admin.
var admin=await new ErpIdentityService(settings,new LegacyPasswordVerifier(config)).FindAsync(Convert.ToInt32(rows[0]["AuthorizedBy"]));
if(admin?.Admin!=true)throw new ErpAccessDeniedException();
var result=await new FirstInstallStore(settings,new FirstInstallCatalog(),NullLogger<FirstInstallStore>.Instance).Update(admin,companies,progress:p=>{Console.WriteLine("Web App: "+p.Message);return Task.CompletedTask;});
// The result is serialized so its "partial" flag can be read. A partial update makes the command
// fail.
var element=JsonSerializer.SerializeToElement(result);if(element.GetProperty("partial").GetBoolean())throw new ArgumentException("Bütün veritabanları güncellenmedi.");
return 0;
}
var recovery=Array.IndexOf(args,"--automatic-update-recover");
if(recovery>=0){
if(!OperatingSystem.IsWindows()||!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))throw new ArgumentException("Kurtarma onayı yerel Windows yöneticisi gerektirir.");
// A null lease means another update holds it, so recovery refuses to start. The lease is released
// when the method ends.
await using var recoveryLease=await store.Lease(CancellationToken.None)??throw new ArgumentException("Etkin güncelleme sürerken kurtarma başlatılamaz.");
var id=Guid.Parse(args[recovery+1]);
if(!args.Contains("--confirm-recovery"))throw new ArgumentException("Yerel geri yükleme incelendikten sonra --confirm-recovery gereklidir.");
// Only runs that have not reached a final status can be recovered.
var rows=await store.Read("SELECT Version FROM dbo.WebUpdateRun WHERE Id=@id AND Status NOT IN('Succeeded','Failed','Recovered','RetryAllowed')",default,("@id",id));
var row=rows.SingleOrDefault()??throw new ArgumentException("İnceleme bekleyen işlem bulunamadı.");
var version=host.Installed();
// The release file is rewritten with the version now installed and marked as recovered.
AutomaticUpdateHost.Atomic(host.Release,new{version,runId=id,database="Web App",recovered=true});
var offline=Path.Combine(host.Settings.SiteRoot,"app_offline.htm");
if(File.Exists(offline)){
// The maintenance page is deleted only when it names this run, so a page from another run is left
// in place.
if(!File.ReadAllText(offline).Contains(id.ToString(),StringComparison.Ordinal))throw new ArgumentException("Bakım sayfası başka işleme ait.");
File.Delete(offline);
}
await host.Pool(true,CancellationToken.None);await host.Health(id,version,CancellationToken.None);
// The run is cleared and marked Recovered only after the pool starts and the health check passes.
// No SQL restore is done.
host.Clear(id);await store.State(id,"Recovered","Yerel yönetici kurtarmayı doğruladı. Otomatik SQL geri yüklemesi yapılmadı.",CancellationToken.None);
await store.QueueCompleted(CancellationToken.None);
return 0;
}
throw new ArgumentException("Güncelleme komutu geçersiz.");
}
catch(Exception error)
{
try{
if(failureHost!=null){
var log=Path.Combine(failureHost.Settings.StateRoot,"agent-errors.jsonl");
// Once the log passes 5,000,000 bytes it is moved to ".previous", replacing the older copy.
if(File.Exists(log)&&new FileInfo(log).Length>5000000)File.Move(log,log+".previous",true);
await File.AppendAllTextAsync(log,JsonSerializer.Serialize(new{time=DateTimeOffset.UtcNow,database="Web App",error=error.GetType().Name,sqlNumber=(error as SqlException)?.Number,diagnostics=AutomaticUpdateSqlDiagnostics.Describe(error),latencyMilliseconds=AutomaticUpdateSqlDiagnostics.Context(error)?.ElapsedMilliseconds,connectionId=(error as SqlException)?.ClientConnectionId,httpStatus=(int?)(error as HttpRequestException)?.StatusCode})+Environment.NewLine);
}
}catch{}
// Reporting errors are swallowed so the original failure still ends in exit code 2.
try{var store=new AutomaticUpdateStore(settings);
// A failed tick is also recorded as a control failure before the general agent error is written.
if(args.Contains("--automatic-update-tick"))await store.ControlFailure($"Güncelleme kontrolü tamamlanamadı. {FailureReason(error)}",CancellationToken.None);
await store.Execute("UPDATE dbo.WebUpdatePolicy SET LastAgentError=@error WHERE Id=1",default,("@error",$"Web App: Güncelleyici durdu. {FailureReason(error)}"));}catch{}
Console.Error.WriteLine($"Web App: Otomatik güncelleme işlemi durdu. ErrorType={error.GetType().Name}{(error is SqlException sql?" SqlNumber="+sql.Number:"")}");return 2;}
}
}

static class AutomaticUpdateConfiguration
{
    /// <summary>
    /// Requires --contentRoot and reads the environmentVariable entries from its web.config,
    /// turning "__" into ":" as configuration keys expect.
    /// </summary>
    internal static ConfigurationRoot Load(string[] args){var argument=Array.IndexOf(args,"--contentRoot");if(argument<0||argument+1>=args.Length)throw new ArgumentException("IIS fiziksel klasörü --contentRoot ile verilmelidir.");var root=Path.GetFullPath(args[argument+1]);var overrides=new Dictionary<string,string?>();var xml=Path.Combine(root,"web.config");
// DTDs are prohibited, no resolver is used and size is capped at 4,000,000 characters.
if(File.Exists(xml)){using var unsafeReader=XmlReader.Create(xml,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=4_000_000});
foreach(var environment in XDocument.Load(unsafeReader).Descendants("environmentVariable")){var name=(string?)environment.Attribute("name");if(!string.IsNullOrWhiteSpace(name))overrides[name.Replace("__",":")]=(string?)environment.Attribute("value");}
}
// Values from web.config win over process variables, and Production is the default. The name is
// restricted because it becomes part of a file name.
var environmentName=overrides.GetValueOrDefault("ASPNETCORE_ENVIRONMENT")??overrides.GetValueOrDefault("DOTNET_ENVIRONMENT")??Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")??Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")??"Production";if(environmentName.Any(c=>!char.IsLetterOrDigit(c)&&c is not('-'or'_')))throw new ArgumentException("Sunucu ortam adı geçersiz.");
// Later sources override earlier ones, so web.config values override process environment
// variables.
return (ConfigurationRoot)new ConfigurationBuilder().SetBasePath(root).AddJsonFile("appsettings.json",optional:true,reloadOnChange:false).AddJsonFile($"appsettings.{environmentName}.json",optional:true,reloadOnChange:false).AddJsonFile("appsettings.local.json",optional:true,reloadOnChange:false).AddEnvironmentVariables().AddInMemoryCollection(overrides).Build();}
}

/// <summary>
/// Reads the version-update end date for the installed license, using the site's data-protection
/// keys and the licensing service.
/// </summary>
sealed class AutomaticUpdateEntitlement(ErpDatabaseSettings settings,IConfiguration configuration,AutomaticUpdateHost host)
{
    internal async Task<DateOnly?> Read(CancellationToken ct){
    var keys=new DirectoryInfo(Path.Combine(host.Settings.SiteRoot,"App_Data","DataProtectionKeys"));
    if(!keys.Exists)
    throw new CardRuleException("Kurulumun korumalı lisans anahtarı okunamadı; versiyon güncelleme tarihi doğrulanamadı.",409);
    var services=new ServiceCollection();
    // Uses only the keys already in the site's folder. Automatic key generation is turned off, so
    // no new keys are created.
    services.AddDataProtection()
    .SetApplicationName("Allevik.Platform.WebApp")
    .PersistKeysToFileSystem(keys)
    .DisableAutomaticKeyGeneration();
    // Licensing calls time out after 8 seconds, buffer at most 32 KB and do not follow redirects.
    services.AddHttpClient("licensing",client=>{client.Timeout=TimeSpan.FromSeconds(8);client.MaxResponseContentBufferSize=32768;}).ConfigurePrimaryHttpMessageHandler(()=>new HttpClientHandler{AllowAutoRedirect=false});
    using var provider=services.BuildServiceProvider();
    var store=new WebSoapLicenseStore(settings,provider.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>());
    var stored=await store.SelectedLicense(ct);
    // The selected license is used first, then the active server license, then the configured
    // LicenseId.
    var local=stored??await new WebServerLicenseStore(settings).ActiveLicense(ct)??configuration["Licensing:LicenseId"];
    if(string.IsNullOrWhiteSpace(local)||WebServerLicense.ConfigurationProblem(configuration,local)!=null)
        throw new CardRuleException("Versiyon güncelleme bilgisi için mevcut lisans bağlantısı okunamadı.",409);
    var information=await new WebLicenseSoapClient(configuration,provider.GetRequiredService<IHttpClientFactory>()).Information(local,ct,true);
    // Returns null when the date is missing or not in yyyy-MM-dd form.
    return DateOnly.TryParseExact(information.VersionUpdateEnd,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var parsed)?parsed:null;
    }
}
