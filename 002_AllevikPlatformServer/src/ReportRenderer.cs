/*
 * Produces report output, converted layouts and workbooks by sending a JSON request to an external
 * report runtime process on standard input and reading a JSON reply whose base64 "content" holds
 * the result bytes. Each public method builds an anonymous request object and hands it to Execute.
 * Template first resolves many report classes locally, from .repx files under
 * Configuration/Templates or from in-process template classes, and calls the runtime only for
 * classes it does not recognise. Execute enforces a 120 second limit and a 90,000,000 character
 * output cap, and turns failures into CardRuleException status codes. The normalizing flag lets
 * the runtime's own error text reach the caller.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Allevik.Platform.Application;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

internal sealed class ReportRenderer(IConfiguration configuration) : IReportRenderer
{
    /// <summary>
    /// Mail output runs a separate executable, taken from Erp:MailReportRuntimePath or the bundled
    /// AllevikMailReportRuntime.exe. The request has no action field, only layout, data and format.
    /// </summary>
    public Task<byte[]> MailSnap(byte[] layout, ReportDataSnapshot data, string format, CancellationToken ct) => Execute(new{layout,data,format},ct,
        executable:configuration["Erp:MailReportRuntimePath"]??Path.Combine(AppContext.BaseDirectory,"Configuration","ReportRuntime","AllevikMailReportRuntime.exe"));
    /// <summary>
    /// The positional true is the normalizing flag, so a runtime error message can replace the
    /// generic stage message.
    /// </summary>
    public Task<byte[]> PivotChart(PivotChartRequest chart,CancellationToken ct)=>Execute(new{action="pivot-chart",chart},ct,true);

    /// <summary>
    /// The workbook goes to the runtime with action "convert-xls". Failures are reported with
    /// normalizing on, like the other conversion calls.
    /// </summary>
    public Task<byte[]> ConvertWorkbook(byte[] workbook, CancellationToken ct) => Execute(new
    {
        action = "convert-xls",
        workbook
    }, ct, normalizing: true);
    public Task<byte[]> PrepareWorkbook(byte[] workbook, CancellationToken ct) => Execute(new{action="workbook-xlsx",workbook},ct,true);

    /// <summary>
    /// Only layouts whose text starts with the legacy "/// &lt;XRTypeInfo&gt;" marker go to the
    /// runtime. Any other input is returned as the same array without starting a process.
    /// </summary>
    public Task<byte[]> NormalizeLayout(byte[] layout, CancellationToken ct)
    {
        // A UTF-8 byte-order mark decodes to U+FEFF. Trimming it together with leading whitespace
        // keeps the ordinal prefix check from missing a marked layout.
        string text = Encoding.UTF8.GetString(layout).TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
        if (!text.StartsWith("/// <XRTypeInfo>", StringComparison.Ordinal)) return Task.FromResult(layout);
        return Execute(new
        {
            action = "normalize-legacy",
            layout
        }, ct, normalizing: true);
    }

    /// <summary>
    /// Normal rendering sends format, copies, layout and data without an action field. Normalizing
    /// stays off, so failures show the stage-based message.
    /// </summary>
    public Task<byte[]> Render(byte[] layout, ReportDataSnapshot data, string format, int copies, CancellationToken ct) => Execute(new{format,layout,data,copies},ct);

    /// <summary>
    /// The checks run in order and the first match wins. A class that ErpStandardReportTemplates
    /// maps to a file never reaches the specific branches below it.
    /// </summary>
    public Task<byte[]> Template(string reportClass, CancellationToken ct)
    {
        var file = ErpStandardReportTemplates.FileName(reportClass);
        if (file is not null)
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", file), ct);
        // Both tree classes share one generator; the flag is true only for the operations variant.
        if (reportClass is "XtraReportTreeWorkOrderWeb" or "XtraReportTreeOperationsWeb")
            return Task.FromResult(TreeWorkOrderReportTemplate.Bytes(reportClass == "XtraReportTreeOperationsWeb"));
        if (reportClass == "XtraReportProductionCostingWeb")
            return Task.FromResult(ProductionCostingTemplate.Bytes());
        if (reportClass == "XtraReportProductionDocumentWeb")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "production-document.repx"), ct);
        if (reportClass == "XtraReportWorkOrderWeb")
            return Task.FromResult(WorkOrderReportTemplate.Bytes());
        if (reportClass == "XtraReportMuhasebeHesapBorcAlacakToplamlariMizan")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "accounting-period-trial.repx"), ct);
        if (reportClass == "XtraReportProductionRecipeListWeb")
            return Task.FromResult(ProductionRecipeListTemplate.Bytes());
        if (reportClass == "XtraReportUretimRecete1")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory,"Configuration","Templates","production-recipe.repx"),ct);
        if (reportClass == "XtraReportServiceMaintenanceWeb")
            return Task.FromResult(ServiceMaintenancePrintTemplate.Bytes());
        // This is a prefix match, so any class name beginning with "XtraReportCooperative" lands
        // here, and the full name is passed on.
        if (reportClass.StartsWith("XtraReportCooperative", StringComparison.Ordinal))
            return Task.FromResult(CooperativeReportTemplate.Bytes(reportClass));
        // The nested conditional maps the three names to their files, e.g.
        // "XtraReportStokDurumRaporu" reads stock-classic.repx.
        if (reportClass is "XtraReportMalzemeListesi" or "XtraReportStokDurumRaporu" or "XtraReportStokDurumRaporuKategori")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", reportClass == "XtraReportMalzemeListesi" ? "material-list.repx" : reportClass == "XtraReportStokDurumRaporu" ? "stock-classic.repx" : "stock-classic-category.repx"), ct);
        if (reportClass == "XtraReportFinansDurumWeb")
            return Task.FromResult(FinanceStatusReportTemplate.Bytes());
        if (reportClass == "XtraReportPaletFisi")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "pallet-voucher.repx"), ct);
        if (reportClass == "XtraReportCariHesapBorcAlacakToplamlari")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "CariHesapBorcAlacakToplamlari.repx"), ct);
        if (reportClass is "XtraReportBudgetCustomerTargetProduct" or "XtraReportBudgetCustomerTargetCustomer")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", reportClass == "XtraReportBudgetCustomerTargetProduct" ? "budget-customer-target-product.repx" : "budget-customer-target-customer.repx"), ct);
        if (reportClass is "XtraReportBudgetTargetProduct" or "XtraReportBudgetTargetSalesperson")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", reportClass == "XtraReportBudgetTargetProduct" ? "budget-target-product.repx" : "budget-target-salesperson.repx"), ct);
        if (reportClass == "XtraReportBankaHesapDurumWeb")
            return Task.FromResult(BankStatusReportTemplate.Bytes());
        if (reportClass == "XtraReportButceFormWeb")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", "budget-form.repx"), ct);
        // The file name is the class name with the "XtraReport" prefix cut off, e.g.
        // "XtraReportDemirbasZimmetFormu" reads DemirbasZimmetFormu.repx.
        if (reportClass is "XtraReportDemirbasZimmetFormu" or "XtraReportDemirbasZimmetIadeFormu")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Configuration", "Templates", reportClass["XtraReport".Length..] + ".repx"), ct);
        if (reportClass is "XtraReportPersonnelCardWeb" or "XtraReportPersonnelEntryWeb" or "XtraReportPersonnelExitWeb")
            return Task.FromResult(PersonnelReportTemplate.Bytes(reportClass));
        if (reportClass == "XtraReportPeriodBalanceWeb")
            return Task.FromResult(AccountingPeriodBalanceTemplate.Bytes());
        if (reportClass == "XtraReportMuhasebeBilancoWeb")
            return Task.FromResult(BalancePlanTemplate.Bytes());
        if (reportClass == "XtraReportAccountingIncomeWeb")
            return Task.FromResult(AccountingIncomeTemplate.Bytes());
        if (reportClass == "XtraReportTeklif")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory,"Configuration","Templates","quote.repx"),ct);
        if (reportClass == "XtraReportIrsaliye")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory,"Configuration","Templates","dispatch.repx"),ct);
        if (reportClass == "XtraReportOnMuhasebeBilanco")
            return Task.FromResult(PreAccountingBalanceTemplate.Bytes());
        if (reportClass == "XtraReportMobilTahsilatBodro")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory,"Configuration","Templates","mobile-collection.repx"),ct);
        // The same prefix stripping applies, so "XtraReportBankaExtreWeb" reads
        // BankaExtreWeb.repx.
        if (reportClass is "XtraReportMuhasebeYevmiyeDefteri" or "XtraReportMuhasebeKebirDefteri" or "XtraReportBankaExtreWeb")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory,"Configuration","Templates",reportClass["XtraReport".Length..]+".repx"),ct);
        if (reportClass == "XtraReportRiskOnayFormu")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory,"Configuration","Templates","risk-approval.repx"),ct);
        if (reportClass == "XtraReportBosSerbestRapor")
            return Task.FromResult(CompanyCreditCardReportTemplate.Bytes());
        if (reportClass == "XtraReportMuhasebeFisi")
            return File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory,"Configuration","Templates","accounting-voucher.repx"),ct);
        // Any class not matched above falls through to the runtime. The request carries the legacy
        // executable path from Erp:LegacyExecutablePath or the built-in default.
        var legacy=configuration["Erp:LegacyExecutablePath"]??@"D:\Belgeler\Visual Studio 2017\Projects\Allevik Erp\Allevik Erp\bin\Debug\Allevik Erp.exe";
        // The template action runs without normalizing, so a failure reports the generic
        // "template" stage message.
        return Execute(new{action="template",reportClass,legacy},ct);
    }

    private async Task<byte[]> Execute(object input,CancellationToken ct, bool normalizing = false, string? executable = null)
    {
        // The executable is chosen from the explicit argument, then config, then the default file.
        // Outside Windows the .NET Framework runtime is started through mono.
        var path=Path.GetFullPath(executable??configuration["Erp:ReportRuntimePath"]??Path.Combine(AppContext.BaseDirectory,"Configuration","ReportRuntime","AllevikReportRuntime.exe"));
        // A missing runtime fails with 503 before any process is started.
        if(!File.Exists(path))
            throw new CardRuleException("Rapor çıktı bileşeni bulunamadı. Build-ReportRuntime.ps1 ile derleyin.",503);
        // The linked source fires on caller cancellation or after 120 seconds. Both surface as the
        // same 504 from the OperationCanceledException handler.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        // stdin uses UTF-8 without a preamble so the runtime receives bare JSON. The working
        // directory is the runtime's own folder. Outside Windows the quoted path becomes mono's
        // argument.
        using var process=new Process{StartInfo=new(OperatingSystem.IsWindows()?path:"mono",OperatingSystem.IsWindows()?"":$"\"{path}\""){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardInputEncoding=new UTF8Encoding(false),StandardOutputEncoding=Encoding.UTF8,WorkingDirectory=Path.GetDirectoryName(path)!}};
        try
        {
            process.Start();
            // stderr and stdout are drained before the request is written, so a child that fills
            // either pipe cannot stall while the request is still being written.
            var errors=process.StandardError.ReadToEndAsync(timeout.Token);
            var output=Read(process.StandardOutput,timeout.Token);
            // Serializing with ErpDecimalJson.Report sets how decimals and the rest of the request
            // appear to the runtime.
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(input,ErpDecimalJson.Report).AsMemory(),timeout.Token);
            // Closing stdin marks the end of the request for a runtime that reads its input to the
            // end.
            process.StandardInput.Close();
            await process.WaitForExitAsync(timeout.Token);
            var text=await output;
            // stdout must be exactly one JSON document. Malformed or empty output raises
            // JsonException, which becomes a 502.
            using var result=JsonDocument.Parse(text);
            // stderr is awaited only so the drain task completes; its text is discarded.
            await errors;
            // A nonzero exit code or "ok": false both become a 409 built from the reply's stage,
            // diagnostic and error fields.
            if(process.ExitCode!=0||!result.RootElement.GetProperty("ok").GetBoolean())
                throw ReportRuntimeFailure.Create(result.RootElement,normalizing);
            return Convert.FromBase64String(result.RootElement.GetProperty("content").GetString()!);
        }
        catch(OperationCanceledException){if(!process.HasExited)process.Kill(true);throw new CardRuleException("Rapor oluşturma süresi doldu. Tarih aralığını daraltın.",504);}
        catch(JsonException){throw new CardRuleException("Rapor bileşeni geçerli çıktı döndürmedi.",502);}
    }

    /// <summary>
    /// Reads the whole stream in 8192-character chunks and stops with a 409 once the total would
    /// pass 90,000,000 characters.
    /// </summary>
    private static async Task<string> Read(StreamReader reader,CancellationToken ct)
    {
        var output=new StringBuilder();var buffer=new char[8192];int read;
        // The limit is checked before appending: with 89,995,000 characters held and 8,192 more
        // read, the total is 90,003,192, so it throws without appending that chunk.
        while((read=await reader.ReadAsync(buffer.AsMemory(),ct))>0)
        {if(output.Length+read>90_000_000)throw new CardRuleException("Rapor çıktı boyutu sınırı aşıldı.",409);output.Append(buffer,0,read);}
        return output.ToString();
    }
}
