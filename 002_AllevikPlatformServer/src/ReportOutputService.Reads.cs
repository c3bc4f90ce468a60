/*
 * Serves a report print dialog: it lists the layouts a user may pick, with permission flags, then
 * resolves the chosen layout's bytes, renders PDF or Excel output from a data snapshot, and
 * records print side effects. Nearly every entry point first calls Demand, which rejects demo mode
 * and lets the snapshot reader decide access for the filter. Next comes Layout, which returns
 * validated bytes only if the caller's Version still matches the stored hash or revision.
 * SelectedLayout reuses Options to confirm a chosen key and version are listed before SetDefault
 * or Rename change anything. Batch Excel output runs BatchPreflight first, so every document is
 * checked before any workbook is produced.
 */
namespace Allevik.Platform.Server;
using System.Security.Claims;
using Application;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
internal sealed partial class ReportOutputService {
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly IConfiguration config;
    private readonly ReportSnapshotReader snapshots;
    private readonly ReportOutputStore output;
    private readonly ReportLayoutStore layouts;
    private readonly ReportLayoutService design;
    private readonly IReportRenderer renderer;
    private readonly IReportMailTransport mail;
    /// <summary>
    /// Optional; Pdf throws when a cari voucher print (module 2, type 10) needs this service and it
    /// is null.
    /// </summary>
    private readonly CustomerVoucherService? vouchers;
    /// <summary>
    /// Optional; Pdf throws InvalidOperationException when an order print (module 5) needs this
    /// service and it is null.
    /// </summary>
    private readonly OrderEditorService? orders;
    public ReportOutputService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, ReportSnapshotReader snapshots, ReportOutputStore output, ReportLayoutStore layouts, ReportLayoutService design, IReportRenderer renderer, IReportMailTransport mail, CustomerVoucherService? vouchers = null, OrderEditorService? orders = null) {
        this.menu = menu; this.identities = identities; this.settings = settings; this.config = config;
        this.snapshots = snapshots; this.output = output; this.layouts = layouts; this.design = design;
        this.renderer = renderer; this.mail = mail; this.vouchers = vouchers; this.orders = orders;
    }
    /// <summary>
    /// True when the database settings are not configured or Platform:ForceDemo is set. In that
    /// case FilterOptions and Options return empty results, while Demand throws.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Gate for real report work: demo mode fails with 409, and otherwise the snapshot reader
    /// decides whether the filter may be read.
    /// </summary>
    private async Task Demand(ReportPrintFilter input, CancellationToken ct) {
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek rapor ve e-posta işlemleri kapalıdır.", 409);
        await snapshots.Demand(input, ct);
    }
    internal async Task<object> FilterOptions(int module, int type, CancellationToken ct) {
        // Demo shape depends on the mode: bank-balance modes get empty accounts plus the static
        // account types, and all others get empty departments and projects.
        if (Demo) return ReportSnapshotReader.BankBalanceMode(module, type)
            ? new { accounts = Array.Empty<object>(), accountTypes = BankRules.AccountTypes, recordable = false, demo = false }
            : new { departments = Array.Empty<object>(), projects = Array.Empty<object>(), recordable = false };
        return await snapshots.FilterOptions(module, type, ct);
    }
    internal async Task<object> Options(ReportPrintFilter input, CancellationToken ct) {
        ReportPrintRules.Validate(input);
        ReportLayoutService.ValidateMode(input.Module, input.Type);
        // A null mode means the report has no data catalog entry. It then needs only design read
        // permission, and the flags below turn off create, edit, print and mail.
        var mode = ReportDataCatalog.Modes.SingleOrDefault(m => m.Module == input.Module && m.Type == input.Type);
        if (Demo) return new { items = Array.Empty<object>(), erp = true, title = mode?.Title ?? "Yazdır", recordable = false, canManage = false, mailable = false };
        if (mode is null) await design.Demand("Oku", ct); else await Demand(input, ct);
        // All four checks use the "99-013" menu and short-circuit on canExport, so canCreate,
        // canEdit and canDelete can only be true when read is granted.
        bool canExport = await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "99-013"),
             canCreate = canExport && await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "99-013"),
             canEdit = canExport && await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "99-013"),
             canDelete = canExport && await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, "99-013");
        var available = await output.Availability(ct);
        var items = await output.Layouts(input, ct);
        // Modes that get a built-in "erp:0" standard row. Layout repeats this same mode set to
        // accept LayoutId 0, so the two conditions must be changed together.
        var addStandard = input.Module is 11 && input.Type == 2 || input.Module is 9 or 39 || input.Module is 24 && input.Type == 7
            || input.Module == 27 && input.Type == 1 || input.Module == 34 || input.Module == 18 || input.Module == 10 && input.Type is 1 or 2
            || input.Module == 14 || input.Module == 99 && input.Type == 102
            || input.Module == 3 && input.Type is 3 or 4
            || input.Module == 11 && (input.Type is 7 or 10 or 12) || input.Module == 33 && input.Type == 429 || input.Module == 46 && input.Type == 1
            || input.Module == 2 && (input.Type == 2 || input.Type is 5 or 6 || input.CustomerMenu is not null && input.Type is 1 or 3 or 4)
            || ChequeListReportRules.IsMode(input.Module, input.Type) || ReportSnapshotReader.BankBalanceMode(input.Module, input.Type)
            || input.Module == 1 && input.MaterialStock is not null || ReportSnapshotReader.BooksBankMode(input.Module, input.Type);
        if (addStandard) {
            // The cast requires output.Layouts to return this concrete list type; the standard row
            // is appended to it in place.
            var list = (List<Dictionary<string, object?>>)items;
            var ms = await renderer.Template(mode!.ReportClass, ct);
            // The row's version is the SHA-256 hex of the current template, which Layout
            // recomputes to detect a changed template. isDefault is true only when no other layout
            // was listed, e.g. an empty list makes the standard row the default.
            list.Add(new() {{"id",0},{"key","erp:0"},{"name",(input.Module is 7 or 18 or 39 ? "Web Standart · " : "ERP Standart · ")+mode.Title},{"copies",1},{"erp",true},{"standard",true},{"version",Convert.ToHexString(SHA256.HashData(ms))},{"isDefault",list.Count==0}});
        }
        // Runs after the standard row is appended, so that row is part of the list it receives.
        await output.ApplyDefault((List<Dictionary<string, object?>>)items, input, ct);
        var notices = new List<string>();
        // Lot modes (19 with type 1 or 2) add the lot field warning only when the message is
        // non-empty.
        if (input.Module == 19 && input.Type is 1 or 2) { var message = await layouts.LotFieldWarnings(input.Type, ct); if (message.Length > 0) notices.Add(message); }
        if (mode is null) notices.Add("Dizaynlar listeleniyor. Bu raporun ERP veri/hesap aktarımı eksik; yeni dizayn, düzenleme, öndeğer, önizleme, yazdırma ve e-posta kapalıdır.");
        if (!available.Design) notices.Add("Web dizayn kaydı için 006-WebReportLayout.sql kurulmalıdır.");
        if (!available.Output || !available.Preference || !available.Mail) notices.Add("Eksik çıktı/öndeğer/e-posta tabloları için 007-WebReportOutput.sql kurulmalıdır.");
        // Each flag combines mode presence, table availability and permission. For example,
        // canCreate needs both Ekle and Duzenle, matching Designer, which demands both before it
        // opens a new layout.
        return new { items, erp = false, title = mode?.Title ?? "Yazdır", recordable = mode is not null && available.Output,
            canManage = mode is not null && available.Output && available.Preference,
            notice = string.Join("\n", notices),
            canCreate = mode is not null && available.Design && canCreate && canEdit,
            layoutWritable = available.Design && canCreate,
            canCopyToCompany = mode is not null && available.Design && canCreate,
            canManageAllDefaults = menu.AktifKullanici.Admin,
            canLoadLayout = available.Design && canCreate,
            canEdit = mode is not null && available.Design && canEdit,
            canDelete = available.Design && canDelete,
            canExport,
            mailable = mode is not null && available.Output && available.Mail };
    }
    internal async Task<object> ImportLayouts(ReportPrintFilter input, CancellationToken ct) {
        ReportPrintRules.Validate(input); ReportLayoutService.ValidateMode(input.Module,input.Type);
        // Only cataloged modes get the report-level Demand; the design Ekle permission is demanded
        // in every case.
        if (ReportDataCatalog.Modes.Any(m=>m.Module==input.Module&&m.Type==input.Type)) await Demand(input,ct); await design.Demand("Ekle",ct);
        return new { count = await layouts.ImportMissing(input.Module,input.Type,ct) };
    }
    /// <summary>
    /// Returns the validated layout bytes for the filter. It throws if the selection is missing,
    /// belongs to another report, or no longer matches the Version the client saw.
    /// </summary>
    private async Task<byte[]> Layout(ReportPrintFilter input, CancellationToken ct) {
        if ((input.Module==11&&input.Type==2)||input.Module is 9 or 39||input.Module==27&&input.Type==1||input.Module==34||
            input.Module==18||input.Module==24&&input.Type==7||
            input.Module==10&&(input.Type==1||input.Type==2)||input.Module==14||
            input.Module==99&&input.Type==102||input.Module==3&&(input.Type==3||input.Type==4)||
            input.Module==11&&(input.Type is 7 or 10 or 12)||(input.Module==33&&input.Type==429)||
            (input.Module==46&&input.Type==1)||input.Module==2&&(input.Type==2||input.Type is 5 or 6 || input.CustomerMenu is not null && input.Type is 1 or 3 or 4)
            || ChequeListReportRules.IsMode(input.Module,input.Type) || ReportSnapshotReader.BankBalanceMode(input.Module,input.Type)
            || (input.Module==1&&input.MaterialStock is not null) || ReportSnapshotReader.BooksBankMode(input.Module,input.Type)) {
            // Standard path: LayoutId 0 with Erp set loads the catalog template, and its SHA-256
            // hex must equal the Version, compared exactly, before it is validated and returned.
            if (input.LayoutId==0&&input.Erp) { var standard=await renderer.Template(ReportDataCatalog.Mode(input.Module,input.Type)!.ReportClass,ct); if(input.Version!=Convert.ToHexString(SHA256.HashData(standard))) throw new CardRuleException("Standart dizayn değişti. Yazdır penceresini yenileyin.",409); return ReportLayoutService.ValidateLayout(standard); }
        }
        // Outside the standard path an id is required, so LayoutId 0 for a mode not listed above
        // fails here.
        if (input.LayoutId<=0) throw new ArgumentException("Yazdırılacak bir tasarım seçin.");
        byte[] bytes; string version;
        // ERP layouts are versioned by the SHA-256 of their bytes and web layouts by their stored
        // revision. The module/type check stops a web layout id from another report being used.
        if (input.Erp) { bytes= await layouts.ErpLayout(input.Module,input.Type,input.LayoutId,ct); version=Convert.ToHexString(SHA256.HashData(bytes)); }
        else { var layout=await layouts.Read(input.LayoutId,ct); if(Convert.ToInt32(layout["module"])!=input.Module||Convert.ToInt32(layout["type"])!=input.Type) throw new ErpAccessDeniedException(); bytes=(byte[])layout["layout"]; version=Convert.ToHexString((byte[])layout["revision"]); }
        // A version mismatch, compared ignoring case, means the layout changed after the dialog
        // loaded, so it returns 409 rather than printing a different design.
        if(!string.Equals(version,input.Version,StringComparison.OrdinalIgnoreCase)) throw new CardRuleException("Seçili tasarım başka bir oturumda değişti. Yazdır penceresini yenileyin.",409);
        // Only ERP bytes go through the renderer's normalization before validation.
        var normalized=input.Erp ? await renderer.NormalizeLayout(bytes,ct) : bytes;
        var valid=ReportLayoutService.ValidateLayout(normalized);
        // Modes 11/10 and 11/12 get an extra pass through PreAccountingBalanceTemplate.Ensure on
        // the validated layout.
        return input.Module==11 && (input.Type==10 || input.Type==12) ? PreAccountingBalanceTemplate.Ensure(valid) : valid;
    }
    internal async Task<byte[]> Excel(ReportPrintFilter filter, CancellationToken ct) {
        await Demand(filter, ct);
        // The layout is loaded even for module 30, which ignores it, so the permission and version
        // checks still apply.
        var layout = await Layout(filter, ct);
        var data = await snapshots.Read(filter, ct);
        // Module 30 writes the workbook straight from the snapshot; every other mode renders the
        // layout to xlsx with one copy.
        var bytes = filter.Module == 30 ? ReportDataWorkbook.Write(ExcelSnapshot(data, filter)) : await renderer.Render(layout, ExcelSnapshot(data, filter), "xlsx", 1, ct);
        await output.Audit(filter, "ExcelPrepared", null, ct);
        return bytes;
    }
    internal async Task<byte[]> ExcelBatch(ReportBatchOutputRequest request, CancellationToken ct) {
        // Validates all ids and reads every snapshot before the archive is started. Each Excel
        // call below still repeats Demand and Layout for its own document.
        await BatchPreflight(request, ct);
        using var stream = new MemoryStream();
        long uncompressed=0;
        // leaveOpen is true so the stream can still be read after the archive is disposed. ToArray
        // runs after the using block, so the archive is fully written first.
        using (var zip=new ZipArchive(stream,ZipArchiveMode.Create,true)) {
            foreach(var id in request.DocumentIds) {
                var bytes=await Excel(request.Filter with{DocumentId=id},ct);
                uncompressed+=bytes.Length;
                // The cap applies to the running total of uncompressed workbooks and is checked
                // before the entry is added. For example, at 25 MB each, two give 50 MB, and the
                // third reaches 75 MB and throws.
                if(uncompressed>60_000_000) throw new CardRuleException("Excel paketi 60 MB sınırını aşıyor.",409);
                var entry=zip.CreateEntry($"rapor-{id}.xlsx");
                await using var part=entry.Open();
                await part.WriteAsync(bytes,ct);
            }
        }
        return stream.ToArray();
    }
    internal async Task<byte[]> Pdf(ReportOutputRequest request, CancellationToken ct) {
        if(request.Action is not ("preview"or"print")) throw new ArgumentException("Rapor çıktı işlemi geçersiz.");
        await Demand(request.Filter,ct);
        // For order prints, the print state is read before rendering; type 2 means sales and any
        // other type purchases. Its Version is later passed back to SetPrintState.
        var orderState = request.Action=="print" && request.Filter.Module==5
            ? await(orders??throw new InvalidOperationException("Sipariş servisi bulunamadı."))
                .PrintState(request.Filter.Type==2?"sales":"purchases", request.Filter.DocumentId, ct, false)
            : null;
        var layout = await Layout(request.Filter, ct); var data = await snapshots.Read(request.Filter, ct);
        // Only bank voucher prints (7/3) render the ForPrint form of the data. Copies applies only
        // to print, and preview always renders one copy.
        var bytes = await renderer.Render(layout, request.Action=="print" && request.Filter.Module == 7 && request.Filter.Type == 3
            ? BankVoucherDocumentRules.ForPrint(data) : data, "pdf", request.Action=="print"?request.Filter.Copies:1, ct);
        // These record steps run only after rendering has returned, so a render failure records no
        // print.
        if (request.Action=="print" && request.Filter.Module == 7 && request.Filter.Type == 3)
            await snapshots.RecordBankVoucherPrint(request.Filter, data, ct);
        if (request.Action=="print" && request.Filter.Module == 2 && request.Filter.Type is 3 or 4)
            await snapshots.RecordCustomerGuidePrint(request.Filter,data,ct);
        if (request.Action=="print" && request.Filter.Module == 2 && request.Filter.Type == 10)
            await(vouchers??throw new CardRuleException("Cari fiş baskı kayıt servisi bulunamadı.",409)).RecordPrint(request.Filter.DocumentId,ct);
        if (request.Action == "print" && request.Filter.Module is 19 && request.Filter.Type is 1 or 2)
            await snapshots.RecordLotPrint(request.Filter, data, ct);
        if (request.Action == "print" && request.Filter.Module is 46 && request.Filter.Type == 1)
            await snapshots.RecordRiskPrint(request.Filter, ct);
        // Marks the order printed, using the version captured before rendering.
        if (orderState is not null)
            await orders!.SetPrintState(request.Filter.Type == 2 ? "sales" : "purchases", request.Filter.DocumentId,
                new("printed", orderState.Version, true), ct);
        await output.Audit(request.Filter, request.Action=="print"?"PrintDocumentPrepared":"PreviewPrepared", null, ct);
        return bytes;
    }
    internal async Task<object> BatchPreflight(ReportBatchOutputRequest request, CancellationToken ct) {
        // Batch output is limited to modes 5/1-2, 11/1 and 3/1-2.
        var supported = (request.Filter.Module == 5 && request.Filter.Type is 1 or 2)
            || (request.Filter.Module == 11 && request.Filter.Type == 1)
            || (request.Filter.Module == 3 && request.Filter.Type is 1 or 2);
        // Requires 1 to 100 distinct positive ids; for example [4, 4] fails the distinct check and
        // [0] fails the positive check.
        if (!supported || request.DocumentIds is null || request.DocumentIds.Length is < 1 or > 100
            || request.DocumentIds.Any(id => id <= 0) || request.DocumentIds.Distinct().Count()!=request.DocumentIds.Length)
            throw new ArgumentException("Toplu baskı için desteklenen rapor modunda 1–100 farklı belge seçin.");
        await Demand(request.Filter,ct);
        await Layout(request.Filter,ct);
        // Each snapshot is read only so that access or lookup failures surface before output; the
        // results are discarded.
        foreach(var id in request.DocumentIds) await snapshots.Read(request.Filter with{DocumentId=id},ct);
        return new{documentIds=request.DocumentIds};
    }
    private async Task SelectedLayout(ReportPrintFilter input, CancellationToken ct) {
        // Serializes the Options result to JSON so its anonymous items can be searched by key.
        // This also repeats every permission demand made by Options.
        var options=JsonSerializer.SerializeToElement(await Options(input,ct)); var key=(input.Erp?"erp:":"web:")+input.LayoutId;
        var row=options.GetProperty("items").EnumerateArray().FirstOrDefault(r=>r.GetProperty("key").GetString()==key);
        // An unlisted key gives 404, and a listed key with a different version gives 409.
        if (row.ValueKind==JsonValueKind.Undefined) throw new CardRuleException("Dizayn bulunamadı. Listeyi yenileyin.",404);
        if (!string.Equals(row.GetProperty("version").GetString(),input.Version,StringComparison.OrdinalIgnoreCase)) throw new CardRuleException("Tasarım başka bir oturumda değişti. Listeyi yenileyin.",409);
    }
    internal async Task<object> SetDefault(ReportPrintFilter input, CancellationToken ct) {
        // The selection is checked against the current list before the default is stored.
        await Demand(input, ct); await SelectedLayout(input,ct); await output.SetDefault(input, ct); return new { ok = true };
    }
    internal async Task<object> Rename(ReportRenameRequest input, CancellationToken ct) {
        await Demand(input.Filter,ct); await design.Demand("Duzenle",ct); ReportLayoutService.ValidateMetadata(input.Name,input.Filter.Copies); await SelectedLayout(input.Filter,ct);
        // Renaming the standard template cannot change it. Instead it creates a new web layout
        // from the current template with the given name and copies, needs Ekle too, and returns
        // the new web key.
        if(input.Filter.Erp&&input.Filter.LayoutId==0) {
            await design.Demand("Ekle", ct);
            var bytes=ReportLayoutService.ValidateLayout(await renderer.Template(ReportDataCatalog.Mode(input.Filter.Module,input.Filter.Type)!.ReportClass,ct));
            var imported=await layouts.Create(new ReportLayoutCreate(input.Filter.Module,input.Filter.Type,input.Name,input.Filter.Copies,0,null),bytes,ct);
            return new{ok=true,key="web:"+imported};
        }
        var change=new ReportLayoutChange(input.Filter.Version!,input.Name,input.Filter.Copies);
        // ERP layouts are renamed through their own store call, which also receives CurrentName;
        // web layouts take a "metadata" change.
        if(input.Filter.Erp) await layouts.RenameErpLayout(input.Filter.Module,input.Filter.Type,input.Filter.LayoutId,change,input.CurrentName,ct); else await layouts.Change(input.Filter.LayoutId,"metadata",change,ct);
        return new{ok=true,key=(input.Filter.Erp?"erp:":"web:")+input.Filter.LayoutId};
    }
    internal async Task<object> Designer(ReportDesignRequest request, WebReportDesignerHost host, CancellationToken ct) {
        await Demand(request.Filter, ct); await design.Demand("Duzenle", ct);
        var mode = ReportDataCatalog.Mode(request.Filter.Module, request.Filter.Type)!;
        var data = await snapshots.Read(request.Filter, ct);
        var input = request.Filter;
        ReportLayoutCreate? pending = null;
        byte[] bytes;
        // New designs start from a fresh template, while the standard ERP row goes through Layout
        // so its version is still checked. Both become a pending create with no saved id.
        if (request.New || (input.Erp && input.LayoutId == 0)) {
            await design.Demand("Ekle", ct);
            bytes = request.New ? ReportLayoutService.ValidateLayout(await renderer.Template(mode.ReportClass, ct)) : await Layout(input, ct);
            var name = string.IsNullOrWhiteSpace(request.Name) ? mode.Title : request.Name!; ReportLayoutService.ValidateMetadata(name, input.Copies);
            pending = new ReportLayoutCreate(input.Module, input.Type, name, input.Copies, 0, null);
            // Rewrites the filter as an unsaved web layout, with id 0, Erp false and no Version,
            // so the session saves a new layout instead of overwriting the source.
            input = input with { LayoutId = 0, Erp = false, Version = null };
        }
        else bytes = await Layout(input, ct);
        // Budget reports (module 34) take their designer scope from the snapshot data; all other
        // modes ask the snapshot reader for a scope key.
        var scope = input.Module == 34 ? snapshots.BudgetDesignerScope(input, data) : await snapshots.ScopeKey(input, ct);
        var session = await host.Create(menu.AktifKullanici.Id, menu.AktifSirket.Id, menu.SirketNo, "layout", input.Version ?? "", bytes, null, ct, input.LayoutId, data, input, scope, pending, input.Erp);
        return new { sessionId = session.Id, url = $"/api/report-designer/{session.Id}/Default.aspx", expiresAt = session.ExpiresAt };
    }
    private ReportDataSnapshot ExcelSnapshot(ReportDataSnapshot data,ReportPrintFilter filter) {
        // Builds the header block written into Excel output: company, report title, date range,
        // then any filter values that are set.
        Dictionary<string,string> info=new() { ["Şirket"]=menu.AktifSirket.Name+" · "+menu.SirketNo, ["Rapor"]=ReportDataCatalog.Mode(filter.Module,filter.Type)!.Title, ["Tarih aralığı"]=$"{filter.From:dd.MM.yyyy} – {filter.To:dd.MM.yyyy}" };
        // Keys are looked up by reflection with a null-forgiving GetProperty, so each key must
        // name a ReportPrintFilter property.
        Dictionary<string,string> labels=new() { ["CashIds"]="Kasa", ["DocumentId"]="Belge", ["CustomerId"]="Cari", ["Visibility"]="Görünürlük", ["Departments"]="Bölüm", ["ProjectIds"]="Proje", ["MaterialIds"]="Malzeme", ["PendingOnly"]="Yalnız bekleyenler", ["Year"]="Yıl", ["Month"]="Ay", ["Minimum"]="Alt sınır", ["RiskNoFrom"]="Başlangıç risk no", ["RiskNoTo"]="Bitiş risk no", ["RiskIncludeDispatch"]="İrsaliyeler dahil", ["RiskUnboundedFrom"]="Başlangıç sınırsız", ["RiskUnboundedTo"]="Bitiş sınırsız", ["RiskAnalysisId"]="Risk analizi", ["RiskDetailId"]="Risk detayı", ["RiskLive"]="Canlı risk", ["RiskOrderId"]="Risk siparişi", ["InvoiceKind"]="Fatura türü", ["InvoiceIds"]="Faturalar" };
        foreach(var label in labels) {
            // Risk filters are shown only for module 46.
            if (label.Key.StartsWith("Risk",StringComparison.Ordinal) && filter.Module != 46) continue;
            var value=typeof(ReportPrintFilter).GetProperty(label.Key)!.GetValue(filter);if(value is null) continue;
            var text=value switch { Array values=>string.Join(", ",values.Cast<object>()), bool flag=>flag?"Evet":"Hayır", decimal number=>number.ToString("N2",CultureInfo.GetCultureInfo("tr-TR")), _=>Convert.ToString(value,CultureInfo.GetCultureInfo("tr-TR"))??"" };
            // Values that are empty or "0" are skipped, so DocumentId 0 adds no row. Visibility
            // codes are shown as Turkish labels, and unknown codes are shown as they are.
            if(text.Length>0&&text!="0") info[label.Value]=label.Key=="Visibility"?text switch{"all"=>"Tümü","normal"=>"Normal","hidden"=>"Gizli",_=>text}:text;
        }
        // General and Offal are name-table indexes and used when zero or greater; AnimalGroup is
        // used only when greater than zero.
        if (filter.Slaughter is { } slaughter) { if (slaughter.Breeder != "") info["Besici TckNo"] = slaughter.Breeder; if (slaughter.CustomerId > 0) info["Cari Hesap Kasap"] = slaughter.CustomerId.ToString(CultureInfo.InvariantCulture); if (slaughter.General >= 0) info["Genel Durum"] = SlaughterReportRules.GeneralNames[slaughter.General]; if (slaughter.Offal >= 0) info["Sakatat Durum"] = SlaughterReportRules.OffalNames[slaughter.Offal]; if (slaughter.AnimalGroup > 0) info["Hayvan"] = SlaughterReportRules.AnimalGroupNames[slaughter.AnimalGroup]; }
        // The creation stamp is converted from UTC to Turkey Standard Time by system time zone id.
        info["Oluşturulma"]=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Turkey Standard Time").ToString("dd.MM.yyyy HH:mm");
        // Returns a copy of the snapshot with only ExcelInfo replaced.
        return data with {ExcelInfo=info};
    }
    private Task<ReportSmtpSettings> Smtp(CancellationToken ct) => ErpMailSettings.Read(menu,settings,ct);
}
