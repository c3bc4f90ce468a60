using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Runs the e-invoice bridge (005_ObroTia) once per call: the input goes to its stdin as JSON and
/// its stdout reply {success, value|error} comes back as it is. The path is the setting
/// Erp:ElectronicBridgePath; off Windows the bridge is started through mono.
/// </summary>
internal sealed class ElectronicBridgeTransport(IConfiguration configuration) : IErpElectronicTransport
{
    /// <summary>
    /// The bridge's provider name for the company's integrator (Sirketler.EntegratorTuru). The
    /// numbering is a guess: no file names the values; new companies get 0.
    /// </summary>
    internal static string Provider(IReadOnlyDictionary<string, object?> company) => Convert.ToInt32(company.GetValueOrDefault("EntegratorTuru") ?? 0) switch
    {
        0 => "smart", 1 => "uyumsoft", 2 => "edm", 3 => "gib", _ => throw new CardRuleException("Şirketin e-dönüşüm entegratörü tanımsız.", 409)
    };

    public async Task<JsonElement> Execute(ElectronicBridgeInput input, CancellationToken ct)
    {
        var path=Path.GetFullPath(configuration["Erp:ElectronicBridgePath"]??Path.Combine(AppContext.BaseDirectory,"Configuration","ElectronicBridge","ObroTia.exe"));
        if(!File.Exists(path))
            throw new CardRuleException("E-dönüşüm bağlantı bileşeni bulunamadı.",503);
        var start=OperatingSystem.IsWindows()?new ProcessStartInfo(path):new ProcessStartInfo("mono"){ArgumentList={path}};
        start.UseShellExecute=false;start.CreateNoWindow=true;start.RedirectStandardInput=true;start.RedirectStandardOutput=true;start.RedirectStandardError=true;
        start.StandardInputEncoding=new UTF8Encoding(false);start.StandardOutputEncoding=Encoding.UTF8;start.WorkingDirectory=Path.GetDirectoryName(path)!;
        // The bridge's own provider calls time out after 60 s; the whole run gets twice that.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        using var process=new Process{StartInfo=start};
        try
        {
            process.Start();
            var errors=process.StandardError.ReadToEndAsync(timeout.Token);
            var output=process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(input).AsMemory(),timeout.Token);
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);
            using var reply=JsonDocument.Parse(await output);
            await errors;
            return reply.RootElement.Clone();
        }
        catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);throw new CardRuleException("Entegratör işlemi süresi doldu. Gönderim sonucu belirsiz olabilir; yeniden göndermeden durumunu kontrol edin.",504);}
        catch(JsonException){throw new CardRuleException("E-dönüşüm bağlantı bileşeni geçerli çıktı döndürmedi.",502);}
    }
}
