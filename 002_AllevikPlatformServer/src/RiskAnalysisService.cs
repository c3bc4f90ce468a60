/*
 * Runs the risk analysis screens and the risk approval print: listing, opening, recalculating,
 * saving, deleting and printing analyses for the active company. Work in progress travels to the
 * client as a data-protected JSON token holding a RiskAnalysisDraft. Every entry point first
 * passes Demand, then decodes and checks the token through Draft. Database work goes through a
 * RiskAnalysisStore bound to one serializable transaction that is committed before returning.
 * Saving and deleting pass the draft's Version to the store, and Save ends by reopening the record
 * so the client receives a fresh token.
 */
using System.Data;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

internal sealed class RiskAnalysisService
{
    private readonly FormMenu _forms;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly Microsoft.AspNetCore.Hosting.IWebHostEnvironment _environment;
    private readonly OrderEditorService? _orders;
    /// <summary>
    /// Program code passed to the identity permission checks. It is also the default
    /// customer-access scope and the PrintProgram result for token-backed prints.
    /// </summary>
    private const string Program = "46-001";
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector _protector;
    /// <summary>
    /// The purpose string isolates these tokens: a payload protected under any other purpose fails
    /// Unprotect in Draft.
    /// </summary>
    public RiskAnalysisService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection, OrderEditorService? orders = null) { _forms=menu; _identities=identities; _settings=settings; _configuration=configuration; _environment=environment; _orders=orders; _protector = protection.CreateProtector("Allevik.RiskAnalysis.Draft.v2"); }
    /// <summary>
    /// Demand refuses demo or unconfigured setups before any lookup. It takes customer access from
    /// the explicit program, else "4-1-1" when customer is true, else Program. The permission check
    /// runs only when customer is false. It also requires exactly one monetary-flags row for the
    /// actor, and non-admins whose row is hidden are denied.
    /// </summary>
    private async Task<CustomerAccess> Demand(string permission, CancellationToken ct, bool customer = false, string? program = null)
    {
        if (!_settings.Configured || _configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Risk analizi gerçek şirket bağlantısı gerektirir; örnek mali kayıt oluşturulmaz.");
        await _forms.YukleAsync(ct); var actor = await _identities.FindAsync(_forms.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        var access = await _identities.CustomersAsync(actor, _forms.SirketNo, ct, program ?? (customer ? "4-1-1" : Program));
        if (!customer && !await _identities.CustomerPermission(actor,permission,ct,Program)) throw new ErpAccessDeniedException();
        // Access lists of more than 500 codes or departments are refused outright.
        if (access.Codes.Count > 500 || access.Departments.Count > 500) throw new ErpAccessDeniedException();
        await using var catalog = _forms.SistemBaglantisiOlustur();
        await catalog.OpenAsync(ct);
        var flags = await CustomerGuideReportStore.MonetaryFlags(catalog,_settings.CommandTimeoutSeconds,actor.Id,ct);
        if (flags.Count != 1 || (!actor.Admin && (flags[0]["hidden"] is bool h && h))) throw new ErpAccessDeniedException();
        return access;
    }
    /// <summary>
    /// Each store is bound to the caller's connection and transaction, so all its queries share one
    /// isolation scope.
    /// </summary>
    private RiskAnalysisStore Store(SqlConnection c, SqlTransaction? tx, CustomerAccess access) => new(c,tx,_forms.SirketNo,_settings.CommandTimeoutSeconds,access);
    /// <summary>
    /// The whole draft, lines and notes included, is serialized and encrypted, so the server keeps
    /// no session state between calls.
    /// </summary>
    private string Token(RiskAnalysisDraft draft) => _protector.Protect(JsonSerializer.Serialize(draft));
    /// <summary>
    /// The scope fingerprint combines the company id, database name, data source and a SHA-256 of
    /// risk-analysis.json. Editing that file or pointing the company at another database changes
    /// the fingerprint and invalidates every outstanding token. The connection is never opened;
    /// only its properties are read.
    /// </summary>
    private string CurrentScope() { using var c=_forms.SirketBaglantisiOlustur(); return AccountingVoucherStore.Version((_forms.AktifSirket.Id,c.Database,c.DataSource,Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(_environment.ContentRootPath,"Configuration","risk-analysis.json")))))); }
    private RiskAnalysisDraft Draft(string? token)
    {
        // A blank token yields a fresh unsaved draft: Id 0, Version 0, no lines, and a new
        // RequestId.
        if (string.IsNullOrWhiteSpace(token)) return new RiskAnalysisDraft(_forms.AktifKullanici.Id,_forms.SirketNo,0,"",[],DateTime.UtcNow,_forms.AktifSirket.Id,CurrentScope(),Guid.NewGuid());
        // Tampered, foreign-purpose or malformed tokens surface as ArgumentException, not as
        // crypto or JSON errors.
        RiskAnalysisDraft d; try { d=JsonSerializer.Deserialize<RiskAnalysisDraft>(_protector.Unprotect(token))!; } catch (Exception ex) when (ex is CryptographicException or JsonException) { throw new ArgumentException("Analiz oturumu geçersiz. Kaydı yeniden açın."); }
        // A token is usable only by the user and company that created it.
        if (d.Actor!=_forms.AktifKullanici.Id || d.Company!=_forms.SirketNo || d.CompanyId!=_forms.AktifSirket.Id || d.RequestId==Guid.Empty) throw new ErpAccessDeniedException();
        if (d.DatabaseScope!=CurrentScope()) throw new CardRuleException("Şirket veritabanı veya risk kaynak tanımı değişti. Analizi yeniden açın.");
        return d;
    }
    /// <summary>
    /// Notes merges client note edits into the draft's lines by (CariId, Id). A null array leaves
    /// the draft unchanged. Duplicate keys, or a key absent from the draft, reject the whole
    /// request. For example, two edits for (CariId 5, Id 0) fail. Null note fields become empty
    /// strings, and lines without an edit keep their notes.
    /// </summary>
    private static RiskAnalysisDraft Notes(RiskAnalysisDraft draft, RiskNoteEdit[]? notes)
    {
        if (notes is null) return draft;
        if (notes.GroupBy(n=>(n.CariId,n.Id)).Any(g=>g.Count()>1) || notes.Any(n=>!draft.Lines.Any(r=>r.CariId==n.CariId&&r.Id==n.Id))) throw new ArgumentException("Analiz not satırı geçersiz.");
        return draft with { Lines=draft.Lines.Select(r=>{var n=notes.FirstOrDefault(n=>n.CariId==r.CariId&&n.Id==r.Id);return n is null?r:r with{SistemNotu=n.SistemNotu??"",YoneticiNotu=n.YoneticiNotu??"",KullaniciNotu=n.KullaniciNotu??""};}).ToArray() };
    }
    internal async Task<object> List(CancellationToken ct)
    {
        var access=await Demand("Oku",ct); using var c=_forms.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var tx=c.BeginTransaction(IsolationLevel.Serializable); var items=await Store(c,tx,access).List(ct); await tx.CommitAsync(ct);
        // Clone copies each element out of the JsonDocument, which is disposed when the method
        // returns.
        using var manifest=JsonDocument.Parse(File.ReadAllText(Path.Combine(_environment.ContentRootPath,"Configuration","risk-analysis.json")));
        return new { items, columns=manifest.RootElement.GetProperty("columns").Clone(), listColumns=manifest.RootElement.GetProperty("listColumns").Clone(), listMenu=manifest.RootElement.GetProperty("listMenu").Clone(), editorMenu=manifest.RootElement.GetProperty("editorMenu").Clone(), rights=new { add=await _identities.CustomerPermission(_forms.AktifKullanici,"Ekle",ct,Program), edit=await _identities.CustomerPermission(_forms.AktifKullanici,"Duzenle",ct,Program), delete=await _identities.CustomerPermission(_forms.AktifKullanici,"Cikar",ct,Program) } };
    }
    internal async Task<object> Open(int id,CancellationToken ct)
    {
        // The default header for a new analysis uses the server's local date and an empty
        // description.
        var access=await Demand("Oku",ct); var draft=Draft(null); object header=new {date=DateTime.Now,description=""};
        // For a positive id the saved header, version and lines replace the fresh draft. The
        // RequestId from Draft(null) is kept.
        if(id>0){using var c=_forms.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(IsolationLevel.Serializable);var saved=await Store(c,tx,access).Open(id,ct);header=saved.Header;draft=draft with{Id=id,Version=saved.Version,Lines=saved.Lines};await tx.CommitAsync(ct);}
        return new{header, token=Token(draft), draft.Lines};
    }
    internal async Task<object> Analyze(RiskAnalysisRequest f, CancellationToken ct)
    {
        // Years outside 1753..9998 are refused, keeping dates inside the SQL Server datetime
        // range. From after To is also refused, while missing bounds pass.
        var access=await Demand("Oku",ct); if(f.From?.Date>f.To?.Date||(f.From is DateTime Fd&&Fd.Year<1753)||(f.To is DateTime Td&&Td.Year>9998)||f.OrderFrom.Year<1753||f.OrderFrom.Year>9998) throw new ArgumentException("Geçerli tarih aralığı seçin.");
        // Existing lines are re-scoped through the store before any recalculation.
        var draft=Notes(Draft(f.Token),f.Notes); using var c=_forms.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await using var tx=c.BeginTransaction(IsolationLevel.Serializable); var store=Store(c,tx,access); var now=DateTime.Now; var lines=draft.Lines.ToList(); foreach(var l in lines) await store.Scope(l,ct);
        foreach(var row in await store.Candidates(f,now,ct)){var calc=await store.Calculate(row.CariId,row.RiskDurumu,row.RiskBakiyesi,f.TaxGroup,now,ct);var index=lines.FindIndex(r=>r.CariId==row.CariId);var merged=RiskAnalysisRules.Merge(index<0?null:lines[index],calc);if(index<0)lines.Add(merged);else lines[index]=merged;}
        await tx.CommitAsync(ct); draft=draft with{Lines=lines.ToArray()}; return new{token=Token(draft),draft.Lines};
    }
    internal async Task<object> Save(RiskAnalysisSave f,CancellationToken ct)
    {
        // The add or edit right is chosen from the token: Id 0 needs "Ekle", a saved record needs
        // "Duzenle". A blank token is rejected before any database work.
        await Demand("Oku",ct); var draft=Notes(Draft(f.Token),f.Notes);var access=await Demand(draft.Id==0?"Ekle":"Duzenle",ct); if(string.IsNullOrWhiteSpace(f.Token))throw new ArgumentException("Analizi önce açın.");
        using var c=_forms.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        // Open runs after the commit with its own access check and transaction, so the response
        // carries the newly stored version in a new token.
        int id=await Store(c,tx,access).Save(draft,f.Date,f.Description??"",_forms.AktifKullanici.Id,_forms.AktifKullanici.UserName,ct); await tx.CommitAsync(ct); return await Open(id,ct);
    }
    internal async Task<object> Prepare(RiskAnalysisSave f,CancellationToken ct)
    {
        // For a saved analysis, only the print-status fields are refreshed from the database, so
        // prints recorded since the token was issued show up. Calculations and notes still come
        // from the token. Lines absent from the database stay as they are.
        var access=await Demand("Oku",ct);var draft=Notes(Draft(f.Token),f.Notes);if(draft.Id>0){using var c=_forms.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(IsolationLevel.Serializable);var saved=await Store(c,tx,access).Open(draft.Id,ct);draft=draft with{Lines=draft.Lines.Select(row=>{var r=saved.Lines.FirstOrDefault(r=>r.Id==row.Id&&r.CariId==row.CariId);return r is null?row:row with{RiskAnalizFormuYazildi=r.RiskAnalizFormuYazildi,RiskAnalizFormuYazdirmaZamani=r.RiskAnalizFormuYazdirmaZamani,RiskAnalizFormuYazdiran=r.RiskAnalizFormuYazdiran};}).ToArray()};await tx.CommitAsync(ct);}
        return new{token=Token(draft),draft.Lines};
    }
    internal async Task<object> Delete(string token,CancellationToken ct)
    {
        // Deleting needs the remove right and a saved record. The token's Version goes to the
        // store with the id.
        var access=await Demand("Cikar",ct); var draft=Draft(token); if(draft.Id<=0)throw new ArgumentException("Silinecek analiz kaydını seçin."); using var c=_forms.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await using var tx=c.BeginTransaction(IsolationLevel.Serializable); await Store(c,tx,access).Delete(draft.Id,draft.Version,_forms.AktifKullanici.Id,_forms.AktifKullanici.UserName,ct); await tx.CommitAsync(ct); return new{saved=true};
    }
    /// <summary>
    /// Passing customer true skips the program permission check, and access is scoped by "4-1-1".
    /// </summary>
    internal async Task<object> History(int customer,CancellationToken ct){var access=await Demand("Oku",ct,true);using var c=_forms.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(IsolationLevel.Serializable);var result=await Store(c,tx,access).History(customer,ct);await tx.CommitAsync(ct);return result;}
    /// <summary>
    /// An order id and a risk token cannot be combined. Only module 46, type 1, a single customer
    /// and no other list filters are accepted. A token line must belong to the customer; detail 0
    /// takes that customer's first line. RiskLive keeps the ownership check but drops the line, so
    /// the report is computed live.
    /// </summary>
    internal async Task<ReportDataSnapshot> Report(ReportPrintFilter f,CancellationToken ct){if(f.RiskAnalysisId<0||f.RiskDetailId<0||f.RiskOrderId<0||(f.RiskOrderId>0&&!string.IsNullOrWhiteSpace(f.RiskToken)))throw new ArgumentException("Risk onay formu açılış bağlamı geçersiz.");ReportPrintRules.Validate(f);if(f.Module!=46||f.Type!=1||f.CustomerId<=0||(f.DocumentId!=0)||(f.CashIds is {Length:>0})||(f.ProjectIds is {Length:>0})||(f.MaterialIds is {Length:>0})||(f.Departments is {Length:>0})||f.Visibility!="all"||f.PendingOnly)throw new ArgumentException("Risk onay formunda tek cari ve sevk filtreleri kullanılır.");var access=await Demand("Oku",ct,true,PrintProgram(f)); RiskAnalysisLine? line=null; if(!string.IsNullOrWhiteSpace(f.RiskToken)){var saved=Draft(f.RiskToken);line=saved.Lines.FirstOrDefault(r=>r.CariId==f.CustomerId&&(f.RiskDetailId==0||r.Id==f.RiskDetailId))??throw new ErpAccessDeniedException();if(f.RiskLive)line=null;}
        await using var c=_forms.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        // The order's CariId must match the requested customer.
        if(f.RiskOrderId>0){var header=await(_orders??throw new CardRuleException("Sipariş erişim doğrulama servisi bulunamadı.",503)).RiskApprovalHeader(c,tx,f.RiskOrderId,ct);if(RiskAnalysisStore.I(header,"CariId")!=f.CustomerId)throw new ErpAccessDeniedException();}
        // A saved analysis id overrides any line taken from the token, with the same matching and
        // RiskLive rules.
        if(f.RiskAnalysisId>0){var saved=await Store(c,tx,access).Open(f.RiskAnalysisId,ct);line=saved.Lines.FirstOrDefault(r=>r.CariId==f.CustomerId&&(f.RiskDetailId==0||r.Id==f.RiskDetailId))??throw new ErpAccessDeniedException();if(f.RiskLive)line=null;}
        if(line is not null)await Store(c,tx,access).Scope(line,ct);
        // The unbounded flags turn the date range into open-ended nulls. Otherwise From and To are
        // read as midnight dates and must be present.
        var result=await Store(c,tx,access).Report(f.CustomerId,new("invoices",DateTime.Today,0,f.RiskUnboundedFrom?null:new DateTime?(f.From!.Value.ToDateTime(TimeOnly.MinValue)),f.RiskUnboundedTo?null:new DateTime?(f.To!.Value.ToDateTime(TimeOnly.MinValue)),f.RiskNoFrom,f.RiskNoTo,f.RiskIncludeDispatch,false,null,null,null),line,DateTime.Today,ct);
        await tx.CommitAsync(ct);return result;
    }internal async Task RecordPrint(ReportPrintFilter f,CancellationToken ct)
    {
        // RecordPrint applies the same context rules as Report. A token must match RiskAnalysisId
        // when both are given and must contain the customer's line. An unsaved draft (Id 0)
        // returns without recording anything.
        ReportPrintRules.Validate(f);if(f.Module!=46||f.Type!=1||f.CustomerId<=0||f.RiskAnalysisId<0||f.RiskDetailId<0||f.RiskOrderId<0||(f.RiskOrderId>0&&!string.IsNullOrWhiteSpace(f.RiskToken)))throw new ArgumentException("Risk baskı bağlamı geçersiz.");var access=await Demand("Oku",ct,true,PrintProgram(f));var draft=string.IsNullOrWhiteSpace(f.RiskToken)?null:Draft(f.RiskToken);if(draft is not null&&f.RiskAnalysisId>0&&draft.Id!=f.RiskAnalysisId)throw new ErpAccessDeniedException();if(draft is not null&&!draft.Lines.Any(r=>r.CariId==f.CustomerId&&(f.RiskDetailId==0||r.Id==f.RiskDetailId)))throw new ErpAccessDeniedException();if(draft?.Id==0)return;
        // The Card call checks the customer inside the transaction before anything is written.
        using var c=_forms.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(IsolationLevel.Serializable);var store=Store(c,tx,access);await store.Card(f.CustomerId,ct);
        if(f.RiskOrderId>0){var header=await(_orders??throw new CardRuleException("Sipariş erişim doğrulama servisi bulunamadı.",503)).RiskApprovalHeader(c,tx,f.RiskOrderId,ct);if(RiskAnalysisStore.I(header,"CariId")!=f.CustomerId)throw new ErpAccessDeniedException();}
        // A token-backed print reopens the saved analysis first. The detail id is sent as 0 when
        // neither a token nor an analysis id is present. SQL errors 207 and 208 (invalid column or
        // object name) become a request to run the database update.
        if(draft is not null)await store.Open(draft.Id,ct);try{await store.RecordPrint(f.CustomerId,draft?.Id??f.RiskAnalysisId,draft is null&&f.RiskAnalysisId==0?0:f.RiskDetailId,_forms.AktifKullanici.Id,_forms.AktifKullanici.UserName,_forms.AktifKullanici.DisplayName,ct);}catch(SqlException ex)when(ex.Number is 207 or 208){throw new CardRuleException("Veritabanı güncelleme çalıştırınız.");}await tx.CommitAsync(ct);
    }
    /// <summary>
    /// An order id selects "2-2-3". With no order, a blank token selects "4-1-1" and any other
    /// token selects Program. For example, RiskOrderId 12 with no token gives "2-2-3".
    /// </summary>
    internal static string PrintProgram(ReportPrintFilter f) => f.RiskOrderId>0?"2-2-3":string.IsNullOrWhiteSpace(f.RiskToken)?"4-1-1":Program;
}
