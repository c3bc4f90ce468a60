/*
 * Updates an IIS-hosted site in place for one run identified by a Guid, and can roll the update
 * back. Load validates and normalizes the settings, Drain and Offline take the site out of
 * service, and Pool stops or starts its application pool. Prepare plans and backs up the files
 * that a package staged in Next(run) will replace. Switch then copies the package files in, and
 * Restore undoes this from the Previous(run) backup. Migrate and Health run and check the new
 * version, while Clear and CleanupSucceeded remove the run's markers and temporary folders. Switch
 * and Restore both depend on the plan file that Prepare writes.
 */
using Allevik.Platform.Application;
using System.Collections; using System.Collections.Generic; using System.Diagnostics; using System.Linq; using System.Net; using System.Net.Http; using System.Net.Sockets; using System.Text; using System.Text.Json; using System.Xml.Linq; using System.Security.Cryptography; using System.Security.AccessControl; using System.Security.Principal; using Microsoft.Data.SqlClient;
using Allevik.Platform.Application; using Allevik.Platform.Contracts;
using Allevik.Platform.Application;
using Microsoft.AspNetCore.Http;
namespace Allevik.Platform.Server;
/// <summary>
/// Settings hold the normalized roots produced by Load. The optional factory is used only by Drain,
/// which otherwise creates its own HttpClient.
/// </summary>
internal class AutomaticUpdateHost{AutomaticUpdateHostSettings settings;Func<HttpClient> drainHttpFactory;
/// <summary>
/// Both roots are resolved to full paths with no trailing separator before they are compared. A
/// path whose parent is null is a volume root and is refused. Nested or equal site and state roots
/// are also refused, so deleting one tree cannot remove the other.
/// </summary>
internal void CleanupSucceeded(Guid run){string a=Path.TrimEndingDirectorySeparator(Path.GetFullPath(settings.SiteRoot));string b=Path.TrimEndingDirectorySeparator(Path.GetFullPath(settings.StateRoot));
 if(run==Guid.Empty||Path.GetDirectoryName(a)==null||Path.GetDirectoryName(b)==null||a.Equals(b,StringComparison.OrdinalIgnoreCase)||a.StartsWith(b+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||b.StartsWith(a+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Geçici dosya temizliği için site/agent yolları ayrı olmalıdır.");
 // For SiteRoot C:\sites\erp, the targets are the sibling folders C:\sites\erp.next-<32 hex> and
 // C:\sites\erp.previous-<32 hex>, plus StateRoot\<32 hex>.
 string[]c=[a+".next-"+run.ToString("N"),a+".previous-"+run.ToString("N"),Path.Combine(b,run.ToString("N"))];
 // All three targets and every file inside them are checked before anything is deleted, so one bad
 // target leaves all three untouched. A target may not equal either root or be an ancestor of the
 // state root. A plain file at a target path is also an error.
 foreach(string g in c){if(!Path.IsPathFullyQualified(g)||g.Equals(a,StringComparison.OrdinalIgnoreCase)||g.Equals(b,StringComparison.OrdinalIgnoreCase)||b.StartsWith(g+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Geçici dosya temizleme hedefi geçersiz.");DemandPlainPath(g);if(File.Exists(g))throw new IOException("Geçici klasör yerine dosya bulundu.");if(Directory.Exists(g))foreach(string i in PackageFiles(g))DemandPlainPath(i);}
 // Each tree is deleted with itself as the boundary root, so the recursion cannot leave that
 // folder.
 foreach(string l in c)if(Directory.Exists(l))DeleteTree(l,l);}
/// <summary>
/// DeleteTree re-checks every folder against the boundary and for reparse points. It deletes files
/// first, then subfolders, and finally the now-empty folder with a non-recursive Directory.Delete.
/// </summary>
static void DeleteTree(string path,string root){string a=Path.GetFullPath(path);if(!a.Equals(root,StringComparison.OrdinalIgnoreCase)&&!a.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Temizleme hedefi işlem klasörü dışında.");DemandPlainPath(a);foreach(string d in Directory.EnumerateFiles(a)){DemandPlainPath(d);File.Delete(d);}foreach(string f in Directory.EnumerateDirectories(a))DeleteTree(f,root);Directory.Delete(a);}public AutomaticUpdateHost(AutomaticUpdateHostSettings settings,Func<HttpClient>? drainHttpFactory=null){this.settings=settings;this.drainHttpFactory=drainHttpFactory;}
/// <summary>
/// maintenance.json is written by Drain and removed by Clear only when its runId matches the run.
/// </summary>
internal AutomaticUpdateHostSettings Settings=>settings;internal string Marker=>Path.Combine(settings.SiteRoot,"App_Data","Updates","maintenance.json");
/// <summary>
/// release.json is the installed version record read by Installed. Prepare adds it to the plan with
/// Install false, so Switch never copies it, but Restore brings it back or deletes it.
/// </summary>
internal string Release=>Path.Combine(settings.SiteRoot,"App_Data","Updates","release.json");
/// <summary>
/// A null deserialization result, for example from a JSON literal null, is rejected.
/// </summary>
internal static AutomaticUpdateHost Load(string file){var s=JsonSerializer.Deserialize<AutomaticUpdateHostSettings>(File.ReadAllText(file),AutomaticUpdateStore.Json)??throw new ArgumentException("Güncelleyici sunucu tanımı eksik.");
 string root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(s.SiteRoot));string state=Path.TrimEndingDirectorySeparator(Path.GetFullPath(s.StateRoot));
 // The site root must not be a volume root or a reparse point, and must contain web.config. Site
 // and state roots must be separate and neither may sit inside the other. The backup folder must
 // be absolute, the window must be 15 to 240 minutes, the drain 30 to 1800 seconds, and the pool
 // name must not be blank.
 if(Path.GetDirectoryName(root)==null||new DirectoryInfo(root).Attributes.HasFlag(FileAttributes.ReparsePoint)||root.StartsWith(state+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||!Path.IsPathFullyQualified(s.SqlBackupDirectory)||state.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||state.Equals(root,StringComparison.OrdinalIgnoreCase)||!File.Exists(Path.Combine(root,"web.config"))||s.MinimumWindowMinutes is < 15 or > 240||s.DrainTimeoutSeconds is < 30 or > 1800||string.IsNullOrWhiteSpace(s.ApplicationPool))
  throw new ArgumentException("IIS/güncelleyici klasörleri veya bakım süresi geçersiz.");
 string receipt=Path.Combine(root,"release-build.json");
 // A build receipt whose mode is preview blocks automatic updates. A receipt without a mode
 // property throws from GetProperty instead.
 if(File.Exists(receipt)){using var document=JsonDocument.Parse(File.ReadAllText(receipt));if(document.RootElement.GetProperty("mode").GetString()=="preview")throw new ArgumentException("Önizleme kurulumunda otomatik güncelleme etkinleştirilemez; önce imzalı başlangıç sürümü kurulmalıdır.");}
 var uri=new Uri(s.HealthUrl);if(uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0||(uri.Scheme!="https"&&(uri.Scheme!="http"||!uri.IsLoopback)))throw new ArgumentException("Sağlık adresi HTTPS veya yerel HTTP olmalıdır.");
 // The returned host stores the trimmed full paths through a with-expression, so every later path
 // comparison works on normalized roots.
 AutomaticUpdatePackage.IsNewer(s.InstalledVersion,s.InstalledVersion);Directory.CreateDirectory(state);return new AutomaticUpdateHost(s with{SiteRoot=root,StateRoot=state});}
/// <summary>
/// Falls back to the configured version until a release.json has been written.
/// </summary>
internal string Installed(){if(!File.Exists(Release))return settings.InstalledVersion;using var d=JsonDocument.Parse(File.ReadAllText(Release));return d.RootElement.GetProperty("version").GetString()!;}
internal string Next(Guid run)=>settings.SiteRoot+".next-"+run.ToString("N");
internal string Previous(Guid run)=>settings.SiteRoot+".previous-"+run.ToString("N");
/// <summary>
/// The temporary file sits in the target folder, and File.Move with overwrite replaces the target.
/// Readers see either the old JSON or the complete new JSON.
/// </summary>
internal static void Atomic(string path,object value){Directory.CreateDirectory(Path.GetDirectoryName(path)!);var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";File.WriteAllText(tmp,JsonSerializer.Serialize(value,AutomaticUpdateStore.Json));File.Move(tmp,path,true);}
/// <summary>
/// Exactly one site must carry the configured name, and the pool must serve exactly one application
/// across all sites, namely that site's root application. The root virtual directory's
/// physicalPath, after environment variables are expanded, must resolve to SiteRoot, which stops
/// the update from writing into a folder IIS does not serve.
/// </summary>
internal void ValidateIis(){string config=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","inetsrv","config","applicationHost.config");var xml=XDocument.Load(config);var sites=xml.Descendants("site").ToArray();var matches=sites.SingleOrDefault(s=>(string?)s.Attribute("name")==settings.SiteName)?? throw new ArgumentException("IIS sitesi doğrulanamadı.");var refs=sites.SelectMany(s=>s.Elements("application")).Where(a=>(string?)a.Attribute("applicationPool")==settings.ApplicationPool).ToArray();var rootapp=matches.Elements("application").SingleOrDefault(a=>(string?)a.Attribute("path")=="/");var vdir=rootapp?.Elements("virtualDirectory").SingleOrDefault(v=>(string?)v.Attribute("path")=="/")?.Attribute("physicalPath")?.Value;if(refs.Length!=1||refs[0]!=rootapp||vdir==null||!Path.GetFullPath(Environment.ExpandEnvironmentVariables(vdir)).TrimEnd(Path.DirectorySeparatorChar).Equals(settings.SiteRoot.TrimEnd(Path.DirectorySeparatorChar),StringComparison.OrdinalIgnoreCase))throw new ArgumentException("IIS fiziksel klasörü veya havuz paylaşımı değişti. Kurulum iptal edildi.");}
/// <summary>
/// IIS is validated only before a stop, so restarting the pool after a failed update does not
/// depend on the configuration check.
/// </summary>
internal virtual async Task Pool(bool start,CancellationToken ct){if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("Otomatik kurulum Windows/IIS gerektirir.");if(!start)ValidateIis();
 string appcmd=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","inetsrv","appcmd.exe");await Process(appcmd,[start?"start":"stop","apppool","/apppool.name:"+settings.ApplicationPool],null,ct);}
/// <summary>
/// FileMode.CreateNew throws if app_offline.htm already exists, so an existing page is never
/// replaced. The run id written into the HTML comment is what Clear later matches with Contains.
/// </summary>
internal void Offline(Guid run){string path=Path.Combine(settings.SiteRoot,"app_offline.htm");using var stream=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.Read);using var writer=new StreamWriter(stream);writer.Write("<!doctype html><html lang=\"tr\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><meta http-equiv=\"refresh\" content=\"10;url=/update-status.html\"><title>Allevik ERP Güncelleniyor</title><h1>Allevik ERP güncelleniyor</h1><p>Uygulama bakımda. Durum ekranı 10 saniye sonra yeniden denenecek.</p><p><a href=\"/update-status.html\">Güncelleme durumunu kontrol et</a></p><!-- Web App "+run+" --></html>");}
/// <summary>
/// Recursively copies a folder tree with its access rules. Each level is refused if it is a reparse
/// point.
/// </summary>
internal static void Copy(string source,string destination){if(File.GetAttributes(source).HasFlag(FileAttributes.ReparsePoint))throw new ArgumentException("Dağıtım verisi yönlendirilmiş klasör içeriyor.");Directory.CreateDirectory(destination);CopyDirectoryAccess(source,destination);foreach(string file in Directory.GetFiles(source))CopyFile(file,Path.Combine(destination,Path.GetFileName(file)));foreach(string child in Directory.GetDirectories(source))Copy(child,Path.Combine(destination,Path.GetFileName(child)));}
/// <summary>
/// Free space is checked against the source length before each copy. On Windows, only the Access
/// section of the source security descriptor is copied onto the destination file.
/// </summary>
internal static void CopyFile(string source,string destination){if(File.GetAttributes(source).HasFlag(FileAttributes.ReparsePoint))throw new ArgumentException("Dağıtım verisi bağlantı içeriyor.");AutomaticUpdatePackage.EnsureSpace(Path.GetDirectoryName(destination),new FileInfo(source).Length);File.Copy(source,destination,true);if(OperatingSystem.IsWindows()){var security=new FileSecurity();security.SetSecurityDescriptorBinaryForm(new FileInfo(source).GetAccessControl(AccessControlSections.Access).GetSecurityDescriptorBinaryForm(),AccessControlSections.Access);new FileInfo(destination).SetAccessControl(security);}}
private static void CopyDirectoryAccess(string source,string destination){if(!OperatingSystem.IsWindows())return;var access=new DirectorySecurity();access.SetSecurityDescriptorBinaryForm(new DirectoryInfo(source).GetAccessControl(AccessControlSections.Access).GetSecurityDescriptorBinaryForm(),AccessControlSections.Access);new DirectoryInfo(destination).SetAccessControl(access);}
/// <summary>
/// Runs the new Server.dll as a child process with the run id and host file. The site root is both
/// its content root and its working directory.
/// </summary>
internal virtual async Task Migrate(Guid run,string hostFile,CancellationToken ct)=>await Process("dotnet",[Path.Combine(settings.SiteRoot,"Server.dll"),"--contentRoot",settings.SiteRoot,"--automatic-update-migrate",run.ToString(),"--update-host",hostFile],settings.SiteRoot,ct);
/// <summary>
/// The client does not follow redirects, so a 3xx reply fails EnsureSuccessStatusCode and counts as
/// a failed attempt. The absolute path /health/ready replaces any path in HealthUrl. There are 60
/// attempts with a 5-second timeout and a 1-second pause, so the check gives up after about 60 to
/// 360 seconds.
/// </summary>
internal virtual async Task Health(Guid run,string version,CancellationToken ct){using var client=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(5)};for(int attempt=0;attempt<60;attempt++)
{try{using var response=await client.GetAsync(new Uri(new Uri(settings.HealthUrl),"/health/ready"),ct);response.EnsureSuccessStatusCode();var payload=await response.Content.ReadAsStringAsync(ct);using var document=JsonDocument.Parse(payload);var release=document.RootElement.GetProperty("release");if(document.RootElement.GetProperty("status").GetString()=="ready"&&release.GetProperty("runId").GetGuid()==run&&release.GetProperty("version").GetString()==version)return;}catch(Exception ex) when(ex is HttpRequestException or JsonException or KeyNotFoundException or OperationCanceledException){ct.ThrowIfCancellationRequested();}
 // The method returns only when the reply says ready and its release runId and version both match
 // this run. Otherwise the timeout below is thrown.
 await Task.Delay(1000,ct);}throw new TimeoutException("Yeni sürüm sağlık kontrolünü geçemedi.");}
/// <summary>
/// The marker is checked by runId and the offline page by the run id text inside it; a mismatch in
/// either throws. The marker is deleted before the page is checked, so a mismatched page leaves the
/// marker already removed.
/// </summary>
internal void Clear(Guid run){if(File.Exists(Marker)){using var d=JsonDocument.Parse(File.ReadAllText(Marker));if(d.RootElement.GetProperty("runId").GetGuid()!=run)throw new ArgumentException("Bakım işareti başka işleme ait.");File.Delete(Marker);}string offline=Path.Combine(settings.SiteRoot,"app_offline.htm");if(File.Exists(offline)){if(!File.ReadAllText(offline).Contains(run.ToString(),StringComparison.Ordinal))throw new ArgumentException("Bakım sayfası başka işleme ait.");File.Delete(offline);}}
/// <summary>
/// Both output streams are read while the process runs, so a child that writes a lot does not block
/// on a full pipe. A non-zero exit code throws. On cancellation, the whole process tree is killed
/// before the exception is rethrown.
/// </summary>
internal static async Task Process(string executable,string[] arguments,string? cwd,CancellationToken ct){var start=new ProcessStartInfo(executable){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};if(cwd!=null)start.WorkingDirectory=cwd;foreach(var a in arguments)start.ArgumentList.Add(a);using var process=System.Diagnostics.Process.Start(start)?? throw new InvalidOperationException("Bakım işlemi başlatılamadı.");var stdout=process.StandardOutput.ReadToEndAsync(ct);var stderr=process.StandardError.ReadToEndAsync(ct);try{await process.WaitForExitAsync(ct);var output=await stdout;var error=await stderr;if(process.ExitCode!=0)throw new InvalidOperationException("Bakım alt işlemi başarısız. Çıkış kodu: "+process.ExitCode);}catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);throw;}}
/// <summary>
/// A leftover marker or offline page from an earlier run stops the drain before anything is
/// written.
/// </summary>
internal virtual async Task Drain(Guid run,CancellationToken ct){ct.ThrowIfCancellationRequested();if(File.Exists(Marker)||File.Exists(Path.Combine(settings.SiteRoot,"app_offline.htm")))throw new ArgumentException("Önceki bakım işareti mevcut; otomatik üzerine yazılmaz.");
 // The marker is written before polling starts, and Drain leaves it in place if it fails. The
 // client timeout is infinite because each attempt gets its own linked cancellation instead.
 Atomic(Marker,new{runId=run,source="Web App",at=DateTimeOffset.UtcNow});using var client=drainHttpFactory?.Invoke()??new HttpClient(new HttpClientHandler{AllowAutoRedirect=false});client.Timeout=Timeout.InfiniteTimeSpan;Uri endpoint=new(new Uri(settings.HealthUrl),"/health/update-drain");var elapsed=Stopwatch.StartNew();TimeSpan budget=TimeSpan.FromSeconds(settings.DrainTimeoutSeconds);int? active=null;
 // Each request may take at most 10 seconds or the remaining budget, whichever is less. A reply
 // for another run throws at once. Only a per-attempt timeout is retried; HTTP, JSON and
 // missing-property errors propagate. Zero active requests ends the drain.
 while(elapsed.Elapsed<budget){ct.ThrowIfCancellationRequested();TimeSpan remaining=budget-elapsed.Elapsed;if(remaining<=TimeSpan.Zero)break;using CancellationTokenSource attempt=CancellationTokenSource.CreateLinkedTokenSource(ct);attempt.CancelAfter(remaining<TimeSpan.FromSeconds(10)?remaining:TimeSpan.FromSeconds(10));try{using var request=new HttpRequestMessage(HttpMethod.Get,endpoint);request.Headers.Add("X-Allevik-Update",run.ToString());using var response=await client.SendAsync(request,attempt.Token);response.EnsureSuccessStatusCode();string payload=await response.Content.ReadAsStringAsync(attempt.Token);using var document=JsonDocument.Parse(payload);if(document.RootElement.GetProperty("runId").GetGuid()!=run)throw new ArgumentException("Bakım kontrolü başka bir güncelleme işlemine ait; site adresini kontrol edin.");active=document.RootElement.GetProperty("activeRequests").GetInt32();if(active==0)return;}catch(OperationCanceledException) when(!ct.IsCancellationRequested){active=null;}
  // With a budget of 30 seconds and attempts that time out after 10 seconds, about two or three
  // attempts fit. The message then depends on whether the last attempt returned a count (active is
  // non-null) or not.
  remaining=budget-elapsed.Elapsed;if(remaining>TimeSpan.Zero)await Task.Delay(remaining<TimeSpan.FromSeconds(1)?remaining:TimeSpan.FromSeconds(1),ct);}ct.ThrowIfCancellationRequested();throw new AutomaticUpdateDrainTimeoutException(active==null?"ERP bakım kontrol adresinden zamanında yanıt alınamadı ("+endpoint.IdnHost+"). Yapılandırılmış "+settings.DrainTimeoutSeconds+" saniyelik bekleme süresi doldu; dosya ve DB güncellemesi başlatılmadı":"Etkin işlemler yapılandırılmış "+settings.DrainTimeoutSeconds+" saniye içinde tamamlanmadı; dosya ve DB güncellemesi başlatılmadı");}
private string PlanPath(Guid run)=>Path.Combine(Previous(run),"file-plan.json");
/// <summary>
/// Backups mirror the site layout under Previous(run)\files. SafePath keeps every backup path
/// inside that folder.
/// </summary>
private string SavedFile(Guid run,string relative)=>SafePath(Path.Combine(Previous(run),"files"),relative);
internal void Prepare(Guid run){
 var next=Next(run);DemandPlainPath(next);DemandPlainPath(settings.SiteRoot);
 // The built-in preserved folders and the configured PreservePaths are normalized and deduplicated
 // ignoring case. Package files under them are never installed.
 string[]preserve=[..new[]{"App_Data","Log","logs","Uploads","uploads","wwwroot/uploads","wwwroot/Uploads"}.Concat(settings.PreservePaths??Array.Empty<string>()).Select(NormalizeRelative).Distinct(StringComparer.OrdinalIgnoreCase)];var files=new List<UpdateFile>();var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 // A preserved path matches itself and anything below it. For example, wwwroot/uploads/a.png is
 // skipped. Root-level local settings are skipped too, but config/appsettings.json is still
 // installed.
 foreach(string file in PackageFiles(next)){string relative=NormalizeRelative(Path.GetRelativePath(next,file));if(preserve.Any(p=>relative.Equals(p,StringComparison.OrdinalIgnoreCase)||relative.StartsWith(p+"/",StringComparison.OrdinalIgnoreCase))||LocalSetting(relative))continue;ReviewPath(relative,true,files,directories);}ReviewPath("App_Data/Updates/release.json",false,files,directories);
 // An existing backup for this run is never overwritten. The backup folder takes the site root's
 // access rules.
 string previous=Previous(run);if(Directory.Exists(previous)||File.Exists(previous))throw new IOException("Bu işlem için dosya yedeği zaten mevcut.");Directory.CreateDirectory(previous);CopyDirectoryAccess(settings.SiteRoot,previous);
 // Only files that already exist in the site are backed up. New files are simply deleted by
 // Restore.
 foreach(UpdateFile file in files.Where(f=>f.Existed)){string target=SavedFile(run,file.Path);Directory.CreateDirectory(Path.GetDirectoryName(target)!);CopyFile(SafePath(settings.SiteRoot,file.Path),target);}
 // New folders are sorted by their number of slashes, so Switch creates parents first and Restore,
 // iterating in reverse, removes the deepest folders first.
 Atomic(PlanPath(run),new FilePlan([..files],[..directories.OrderBy(p=>p.Count(c=>c=='/'))]));}
/// <summary>
/// Switch is not atomic across files, and a failure partway through leaves a mix of old and new
/// files for Restore to undo. Overwrite copies file contents into the existing path.
/// </summary>
internal void Switch(Guid run){var plan=ReadPlan(run);foreach(string d in plan.NewDirectories){string path=SafePath(settings.SiteRoot,d);DemandPlainPath(path);Directory.CreateDirectory(path);}foreach(UpdateFile file in plan.Files.Where(f=>f.Install))Overwrite(SafePath(Next(run),file.Path),SafePath(settings.SiteRoot,file.Path));}
internal void Restore(Guid run){var plan=ReadPlan(run);
 // Every planned file is either rewritten from its backup or, if it did not exist before, deleted.
 // This includes release.json.
 foreach(UpdateFile file in plan.Files){string path=SafePath(settings.SiteRoot,file.Path);DemandPlainPath(path);if(file.Existed)Overwrite(SavedFile(run,file.Path),path);else if(File.Exists(path))File.Delete(path);}
 // A new folder is removed only when empty, so files added since Switch keep their folder.
 foreach(string d in plan.NewDirectories.Reverse()){string path=SafePath(settings.SiteRoot,d);DemandPlainPath(path);if(Directory.Exists(path)&&!Directory.EnumerateFileSystemEntries(path).Any())Directory.Delete(path);}}
/// <summary>
/// Every path in the plan is validated against both the site root and the backup folder before the
/// plan is returned, so a plan containing a path that escapes is rejected before any write. Install
/// defaults to true.
/// </summary>
private FilePlan ReadPlan(Guid run){DemandPlainPath(PlanPath(run));var plan=JsonSerializer.Deserialize<FilePlan>(File.ReadAllText(PlanPath(run)),AutomaticUpdateStore.Json)??throw new IOException("Dosya geri alma planı okunamadı.");foreach(UpdateFile file in plan.Files){SafePath(settings.SiteRoot,file.Path);SavedFile(run,file.Path);}foreach(string d in plan.NewDirectories)SafePath(settings.SiteRoot,d);return plan;}internal sealed record UpdateFile(string Path,bool Existed,bool Install=true);
internal sealed record FilePlan(UpdateFile[] Files,string[] NewDirectories);
/// <summary>
/// LocalSetting matches only files at the site root. NormalizeRelative turns backslashes into
/// slashes and trims a trailing slash. It rejects rooted paths and empty, '.' or '..' segments, and
/// refuses ':' to block drive letters and NTFS stream names; for example, bin\x.dll becomes
/// bin/x.dll while a//b fails. SafePath requires the result to lie strictly below the root.
/// DemandPlainPath checks the path and every ancestor up to the volume root, skipping parts that do
/// not exist.
/// </summary>
static bool LocalSetting(string relative)=>!relative.Contains('/')&&(relative.Equals("web.config",StringComparison.OrdinalIgnoreCase)||relative.Equals("membership.local.json",StringComparison.OrdinalIgnoreCase)||relative.Equals("app_offline.htm",StringComparison.OrdinalIgnoreCase)||(relative.StartsWith("appsettings",StringComparison.OrdinalIgnoreCase)&&relative.EndsWith(".json",StringComparison.OrdinalIgnoreCase)));static string NormalizeRelative(string relative){string p=relative.Replace('\\','/').TrimEnd('/');if(string.IsNullOrWhiteSpace(p)||Path.IsPathRooted(p)||p.Split('/').Any(s=>s is ""or"."or".."||s.Contains(':')))throw new ArgumentException("Dağıtım için geçersiz göreli yol.");return p;}static string SafePath(string root,string relative){string path=Path.GetFullPath(Path.Combine(root,NormalizeRelative(relative)));if(!path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Dağıtım yolu klasör dışına çıkıyor.");return path;}static void DemandPlainPath(string path)
{for(string? current=Path.GetFullPath(path);current!=null;current=Path.GetDirectoryName(current)){try{if(File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))throw new ArgumentException("Dağıtım yolu bağlantı/junction içeriyor.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}}
/// <summary>
/// PackageFiles is lazy, so its reparse checks run only as the caller enumerates. Overwrite
/// truncates the destination, holds it unshared, and flushes it to disk before returning.
/// </summary>
static IEnumerable<string> PackageFiles(string directory){DemandPlainPath(directory);foreach(string file in Directory.EnumerateFiles(directory))
{DemandPlainPath(file);yield return file;}foreach(string child in Directory.EnumerateDirectories(directory))foreach(string file in PackageFiles(child))yield return file;}static void Overwrite(string source,string destination)
{DemandPlainPath(source);DemandPlainPath(destination);using var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);using var output=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.None);input.CopyTo(output);output.Flush(true);}private void ReviewPath(string relative,bool install,List<UpdateFile> files,HashSet<string> directories){string path=SafePath(settings.SiteRoot,relative);DemandPlainPath(path);if(Directory.Exists(path))throw new IOException("Paket dosyası mevcut yerel klasörle çakışıyor: "+relative);files.Add(new(relative,File.Exists(path),install));
// ReviewPath throws if a folder already occupies a package file's place, and records whether the
// file existed. It then walks the file's parents, failing where a parent is a local file. For
// wwwroot/js/new/app.js with only wwwroot/js present, it records wwwroot/js/new, normalized back
// to slashes.
for(string? parent=Path.GetDirectoryName(relative);!string.IsNullOrEmpty(parent);parent=Path.GetDirectoryName(parent))
{string parentPath=SafePath(settings.SiteRoot,parent);DemandPlainPath(parentPath);if(File.Exists(parentPath))throw new IOException("Paket klasörü mevcut yerel dosyayla çakışıyor: "+parent);if(!Directory.Exists(parentPath))directories.Add(NormalizeRelative(parent));}}}
