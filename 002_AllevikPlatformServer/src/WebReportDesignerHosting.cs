/*
 * Supports report designer hosting under IIS: it detects an IIS worker process, loads the binding
 * record from App_Data/ReportDesigner/iis-hosting.json, and stores a gateway secret encrypted with
 * Windows DPAPI in a runtime folder. A missing record yields null, and an invalid one becomes a
 * 503 rule error.
 */
using Allevik.Platform.Application;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace Allevik.Platform.Server;

internal sealed record WebReportDesignerIisBinding(int Version, int Port, string SiteName);
internal static class WebReportDesignerIisHosting
{
    internal static string Root(string contentRoot) => Path.Combine(contentRoot,"App_Data","ReportDesigner");
    internal static bool IsIisWorker() => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("APP_POOL_ID")) || Process.GetCurrentProcess().ProcessName.Equals("w3wp",StringComparison.OrdinalIgnoreCase);
    internal static WebReportDesignerIisBinding? Read(string contentRoot)
    {
        // Several checks are thrown as JsonException so that one catch turns them all into the
        // same 503: files over 4096 bytes, a version other than 1, ports outside 1024–65535, and
        // blank or over-100-character site names.
        var path=Path.Combine(Root(contentRoot),"iis-hosting.json"); if(!File.Exists(path)) return null; try{ var info=new FileInfo(path); if(info.Length>4096) throw new JsonException(); var data=JsonSerializer.Deserialize<WebReportDesignerIisBinding>(File.ReadAllText(path),new JsonSerializerOptions{PropertyNameCaseInsensitive=true}); if(data is null || data.Version!=1 || data.Port is < 1024 or >65535 || string.IsNullOrWhiteSpace(data.SiteName) || data.SiteName.Length>100) throw new JsonException(); return data;
        } catch(JsonException) {throw new CardRuleException("Normal IIS tasarımcı kurulum kaydı geçersiz. Install-ReportDesignerIis.ps1 ile kurulumu yeniden doğrulayın.",503);}    
    }
    internal static void WriteGateway(string runtime,string secret)
    {
        // An existing gateway.bin is never overwritten. The entropy includes the runtime folder
        // name, and the plaintext bytes are zeroed even if writing fails.
        if(!OperatingSystem.IsWindows()) throw new CardRuleException("Normal IIS tasarımcısı Windows gerektirir.",503); Directory.CreateDirectory(Path.Combine(runtime,"sessions")); var file=Path.Combine(runtime,"gateway.bin"); if(File.Exists(file)) return; var bytes=Encoding.UTF8.GetBytes(secret); try{File.WriteAllBytes(file,ProtectedData.Protect(bytes,Encoding.UTF8.GetBytes("Allevik.WebApp.ReportDesigner.v1|"+Path.GetFileName(runtime)),DataProtectionScope.LocalMachine));}finally{CryptographicOperations.ZeroMemory(bytes);}
    }
}
