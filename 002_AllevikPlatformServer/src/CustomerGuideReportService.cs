/*
 * Builds customer-account report data for several report modes and records printed reconciliation
 * reports, each request working on the company database inside one serializable transaction. The
 * public entry points check rights through Access, open a company connection and transaction, and
 * hand off to the private Read overload, which loads the customer card and picks a store query
 * plus projection or rule for the mode. MenuRead runs that per-customer Read over every card the
 * menu scope matches and merges the rows. The print-recording paths rebuild the report in a fresh
 * transaction and compare its version with the printed snapshot before writing anything. In demo
 * mode Options and Read return placeholder data, while MenuRead and both recording paths throw.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class CustomerGuideReportService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
{
    /// <summary>
    /// Maps a mode string to its module number, type number, report code and label; for example
    /// "babs" gives (2, 4, "4-3-7", …). Access passes the code on to CustomersAsync. Any other
    /// string, null included, reaches the discard arm and throws ArgumentException.
    /// </summary>
    internal static (int Module, int Type, string Code, string Label) Mode(string mode) => mode switch {
        "detailed" => (2, 8, "4-3-31", "Cari Hesap Extresi Belge Detaylı"),
        "reconciliation" => (2, 3, "4-3-6", "Cari Hesap Mutabakat Raporu"),
        "babs" => (2, 4, "4-3-7", "Cari Hesap Ba Bs Mutabakat Raporu"),
        "invoices" => (3, 102, "2-3-5", "Fatura (İcmal) Dökümü"),
        "movements" => (2, 9, "4-3-12", "Cari Hareket Dökümü"),
        "payments" => (2, 11, "4-3-24", "Detaylı Ödenecekler(Ödeme) Raporu"),
        "label" => (2, 12, "4-1-1", "Cari Kart Etiket Yazdır"),
        _ => throw new ArgumentException("Cari rapor modu geçersiz.") };
    /// <summary>
    /// Reverse lookup used for printing, covering module 2 only and four of the modes. For example
    /// (2, 4) gives "babs", while (3, 102) or (2, 9) give null, which Filter turns into an
    /// ArgumentException.
    /// </summary>
    internal static string? PrintMode(int module, int type) => module == 2 ? type switch {
        3 => "reconciliation", 4 => "babs",
        8 => "detailed", 12 => "label", _ => null } : null;
    /// <summary>
    /// A missing Platform:ForceDemo key reads as false, so demo mode then depends only on whether
    /// the database settings are configured.
    /// </summary>
    private bool Demo => !settings.Configured || Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(configuration, "Platform:ForceDemo");
    /// <summary>
    /// YukleAsync must run first because AktifKullanici and SirketNo are read right after it. An
    /// access list with more than 500 codes or departments is refused outright rather than
    /// truncated. Every mode except "label" also needs exactly one monetary-flag row for the active
    /// user, and for non-admin users that row must not be marked hidden.
    /// </summary>
    internal async Task<CustomerAccess> Access(string mode, CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Mode(mode).Code);
        if (access.Codes.Count > 500 || access.Departments.Count > 500) throw new ErpAccessDeniedException();
        if (mode != "label") {
            using var company = menu.SistemBaglantisiOlustur();
            await company.OpenAsync(ct);
            var flags = await CustomerGuideReportStore.MonetaryFlags(company, settings.CommandTimeoutSeconds, menu.AktifKullanici.Id, ct);
            if (flags.Count != 1 || (!menu.AktifKullanici.Admin && flags[0]["hidden"] is true)) throw new ErpAccessDeniedException();
        }
        return access;
    }
    /// <summary>
    /// The file is read again on every call. Callers dispose the returned document with using, and
    /// any RootElement passed down stays usable only while that document lives.
    /// </summary>
    private JsonDocument Sources() => JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath,"Configuration","customer-guide-reports.json")));
    internal async Task<object> Options(string mode, int customerId, CancellationToken ct)
    {
        // The call is made only for its exception on an unknown mode; its result is ignored.
        Mode(mode);
        if(customerId<=0) throw new ArgumentException("Rapor için bir cari seçin.");
        if(Demo){var card=DemoCustomerCards.Read(customerId);return new{Customer=new{Id=customerId,Code=card.GetValueOrDefault("Kodu"),Name=card.GetValueOrDefault("Adi")},Departments=Array.Empty<object>(),ActualBelgeler=false,Demo=true};}
        // The card is read and its transaction committed before the department list is read on a
        // separate system connection.
        var access=await Access(mode,ct);using var company=menu.SirketBaglantisiOlustur();await company.OpenAsync(ct);using var tx=company.BeginTransaction(IsolationLevel.Serializable);
        var c=new CustomerGuideReportStore(company,menu.SirketNo,settings.CommandTimeoutSeconds,access,tx);var customer=await c.Card(customerId,ct);await tx.CommitAsync(ct);
        using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);var departments=await CustomerGuideReportStore.Departments(system,settings.CommandTimeoutSeconds,menu.SirketNo,ct);
        // Restricted users see only the departments whose code appears in their access list; a
        // null code is compared as an empty string.
        if(!access.Unrestricted)departments=[.. departments.Where(r=>access.Departments.Contains(Convert.ToString(r["code"])??""))];
        return new{Customer=new{Id=customerId,Code=customer["Kodu"],Name=customer["Adi"],Email=customer.GetValueOrDefault("Email")},Departments=departments,ActualBelgeler=await menu.FiiliGercekBelgeYapisiAsync(ct),Demo=false};
    }
    internal async Task<CustomerGuideReportResult> Read(CustomerGuideReportFilter f,CancellationToken ct)
    {
        // Validation runs before the demo check, so demo requests are rejected on the same invalid
        // input.
        CustomerGuideReportRules.Validate(f);
        if(Demo){var d=DemoCustomerCards.Read(f.CustomerId);return new(new Dictionary<string,object?>{{"Kodu",d.GetValueOrDefault("Kodu")},{"Adi",d.GetValueOrDefault("Adi")}},new ReportDataSnapshot("CariRapor","Rapor","XtraReportBosSerbestRapor",[new ReportDataTable("Rapor",[],[])]),true);}
        // The flag from FiiliGercekBelgeYapisiAsync is passed to the store queries that read
        // movements and invoices.
        var access=await Access(f.Mode,ct);using var sources=Sources();var actual=await menu.FiiliGercekBelgeYapisiAsync(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        var result=await Read(c,tx,access,f,actual,sources.RootElement,ct);await tx.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Shared by Read, RecordPrint and MenuRead; the caller owns the connection and transaction.
    /// Most modes keep the CariRapor dataset and the XtraReportBosSerbestRapor report, while
    /// reconciliation and babs switch to DataSetFinans with a table shaped by Schema.
    /// </summary>
    private async Task<CustomerGuideReportResult> Read(SqlConnection c,SqlTransaction tx,CustomerAccess access,CustomerGuideReportFilter f,bool actual,JsonElement sources,CancellationToken ct)
    {
        var store=new CustomerGuideReportStore(c,menu.SirketNo,settings.CommandTimeoutSeconds,access,tx);var card=await store.Card(f.CustomerId,ct);
        var dataset="CariRapor";var report="XtraReportBosSerbestRapor";ReportDataTable table;
        switch(f.Mode){
            case"label":table=await store.Label(card,ct);break;
            case"detailed":var movements=await store.Movements(f,actual,ct);table=CustomerGuideReportProjection.Detailed(f,card,movements.Rows,(await store.Details(f.CustomerId,ct)).Rows);break;
            // A card counts as active only when Aktif is the boolean true; a missing or null value
            // counts as inactive.
            case"movements":var listing=await store.Movements(f,actual,ct);table=CustomerGuideReportProjection.MovementListing(f,listing.Rows,card.GetValueOrDefault("Aktif") is true);break;
            case"invoices":var invoices=await store.Invoices(f,actual,ct);table=CustomerGuideReportProjection.InvoiceListing(invoices,card.GetValueOrDefault("Aktif") is true);break;
            // The reconciliation rule folds the detail rows into one summary row as of f.To,
            // signed with the user's display name.
            case"reconciliation":var detail=await store.Reconciliation(f,actual,ct);var data=CustomerGuideReportRules.Reconciliation(card,detail.Rows,f.To,menu.AktifKullanici.DisplayName);dataset="DataSetFinans";report="XtraReportCariHesapMutabakat";table=Schema("CariHesapMutabakat",[data]);break;
            // Ba/Bs ignores the incoming From and To and covers the whole calendar month given by
            // Year and Month; for example Month 2 of a leap year runs from the 1st to the 29th. A
            // null summary still yields a table with its columns but no rows.
            case"babs":
                var start=new DateOnly(f.Year,f.Month,1);var babFilter=f with{From=start,To=start.AddMonths(1).AddDays(-1)};var bab=await store.Invoices(babFilter,actual,ct);var summary=CustomerGuideReportRules.BaBs(card,bab.Rows,f,menu.AktifKullanici.DisplayName);dataset="DataSetFinans";report="XtraReportCariHesapBaBsMutabakat";table=Schema("CariHesapBaBsMutabakat",summary is null?[]:[summary]);break;
            case"payments":table=await store.Payments(f,sources,ct);break;
            default:throw new ArgumentException("Cari rapor modu geçersiz.");
        }
        return new(new Dictionary<string,object?>{{"Kodu",card["Kodu"]},{"Adi",card["Adi"]}},new ReportDataSnapshot(dataset,table.Name,report,[table]),false);
    }
    /// <summary>
    /// Looks up the DataSetFinans entry in report-data-schemas.json, then the named table in it.
    /// Single throws if either is missing or listed twice. Columns come from the file, so an empty
    /// row list still carries the full column set.
    /// </summary>
    private ReportDataTable Schema(string name,IReadOnlyList<Dictionary<string,object?>> rows)
    {var path=Path.Combine(environment.ContentRootPath,"Configuration","report-data-schemas.json");using var schemas=JsonDocument.Parse(File.ReadAllText(path));var table=schemas.RootElement.EnumerateArray().Single(s=>s.GetProperty("name").GetString()=="DataSetFinans").GetProperty("tables").EnumerateArray().Single(t=>t.GetProperty("name").GetString()==name);return new(name,table.GetProperty("columns").EnumerateArray().Select(c=>new ReportDataColumn(c.GetProperty("name").GetString()!,c.GetProperty("type").GetString()!)).ToArray(),rows);}
    /// <summary>
    /// Any document, cash, project or material filter, or PendingOnly, is rejected. From and To
    /// must both be set, since reading Value on a null throws InvalidOperationException. The filter
    /// is validated again after conversion.
    /// </summary>
    internal static CustomerGuideReportFilter Filter(ReportPrintFilter f)
    {
        if(f.DocumentId!=0||(f.CashIds is{Length:>0})||(f.ProjectIds is{Length:>0})||(f.MaterialIds is{Length:>0})||f.PendingOnly)throw new ArgumentException("Cari raporu için desteklenmeyen ek filtre gönderildi.");
        var filter=new CustomerGuideReportFilter(PrintMode(f.Module,f.Type)??throw new ArgumentException("Cari baskı modu geçersiz."),f.CustomerId,f.From!.Value,f.To!.Value,f.Visibility,f.Departments,f.Year,f.Month,f.Minimum,false);
        CustomerGuideReportRules.Validate(filter);return filter;
    }
    /// <summary>
    /// Requests with a menu filter go to MenuRecordPrint. Otherwise only reconciliation and babs
    /// are recorded, and other modes return without writing. The report is rebuilt in the same
    /// transaction as the write. A version mismatch with the printed snapshot throws before
    /// anything is stored.
    /// </summary>
    internal async Task RecordPrint(ReportPrintFilter input,ReportDataSnapshot printed,CancellationToken ct)
    {
        if(input.CustomerMenu is not null){await MenuRecordPrint(input,printed,ct);return;}
        var filter=Filter(input);if(filter.Mode is not"reconciliation"and not"babs")return;if(Demo)throw new CardRuleException("Örnek ortamda mutabakat kaydı oluşturulmaz.");
        var access=await Access(filter.Mode,ct);using var sources=Sources();var actual=await menu.FiiliGercekBelgeYapisiAsync(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        var current=await Read(c,tx,access,filter,actual,sources.RootElement,ct);if(AccountingVoucherStore.Version(current.Snapshot)!=AccountingVoucherStore.Version(printed))throw new CardRuleException("Mutabakat hazırlanırken rapor verisi değişti. Yeniden raporlayın; baskı kaydı oluşturulmadı.");
        await new CustomerGuideReportStore(c,menu.SirketNo,settings.CommandTimeoutSeconds,access,tx).RecordPrint(filter,current.Snapshot.Tables.Single(),menu.AktifKullanici.Id,menu.AktifKullanici.UserName,ct);
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Only four modes are accepted here, and demo mode throws instead of returning placeholder
    /// data. The list of print rows built by the private overload is dropped.
    /// </summary>
    internal async Task<CustomerGuideReportResult> MenuRead(CustomerMenuReportFilter f,CancellationToken ct)
    {
        CustomerMenuReportRules.Validate(f);if(f.Mode is not("movements"or"detailed"or"reconciliation"or"babs"))throw new ArgumentException("Cari rehber raporu modu geçersiz.");
        if(Demo)throw new CardRuleException("Örnek ortamda gerçek mali rapor üretilmez.");
        var access=await Access(f.Mode,ct);using var sources=Sources();var actual=await menu.FiiliGercekBelgeYapisiAsync(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        var result=await MenuRead(c,tx,access,f,actual,sources.RootElement,ct);await tx.CommitAsync(ct);return result.Item1;
    }
    /// <summary>
    /// Reads up to 10,001 cards so that one row past the 10,000 limit signals overflow without a
    /// separate count. Ordering by code and then id keeps the merged output stable. A request
    /// naming one customer must match exactly one card in scope, and a detailed statement must
    /// always name one.
    /// </summary>
    private async Task<(CustomerGuideReportResult,List<(int,Dictionary<string,object?>)>)> MenuRead(SqlConnection c,SqlTransaction tx,CustomerAccess access,CustomerMenuReportFilter f,bool actual,JsonElement sources,CancellationToken ct)
    {
        using var command=new SqlCommand();command.Parameters.AddWithValue("@company",menu.SirketNo);
        var where=CustomerMenuReportScope.Cards(command,access,f,"c");
        // The scope helper writes its parameters into the scratch command, and they are then
        // copied into the query call.
        var cards=await SqlRowReader.Read(c,tx,$"SELECT TOP(10001) c.CariId id,c.Kodu code,c.Adi name FROM dbo.Cariler c WHERE {where} ORDER BY c.Kodu,c.CariId",settings.CommandTimeoutSeconds,ct,CustomerMenuReportScope.Parameters(command));
        if(cards.Count>10000)throw new CardRuleException("Rapor 10.000 cari sınırını aşıyor. Kod aralığını daraltın; kısmi rapor üretilmedi.");
        if(f.CustomerId>0&&cards.Count!=1)throw new ErpAccessDeniedException();
        if(f.Mode=="detailed"&&f.CustomerId<=0)throw new ArgumentException("Detaylı ekstre için bir cari seçin.");
        ReportDataSnapshot? snapshot=null;var rows=new List<Dictionary<string,object?>>();var mutations=new List<(int,Dictionary<string,object?>)>();
        foreach(var card in cards){
            // Each customer gets a full single-customer Read; snapshot keeps the metadata from the
            // last one, and every result has the same shape.
            var id=Convert.ToInt32(card["id"]);var result=await Read(c,tx,access,CustomerMenuReportRules.Guide(f,id),actual,sources,ct);snapshot=result.Snapshot;
            // Each row is copied so the added keys do not touch the per-customer snapshot.
            // Reconciliation and Ba/Bs rows are also paired with their customer id for later print
            // recording.
            foreach(var row in snapshot.Tables.Single().Rows){var item=new Dictionary<string,object?>(row);if(f.Mode=="movements"){item["CariKodu"]=card["code"];item["CariAdi"]=card["name"];}rows.Add(item);if(f.Mode is "reconciliation" or "babs")mutations.Add((id,item));}
            // The limit is checked after each customer's rows are added, so one large customer can
            // push the total over 50,000 and the whole report fails.
            if(rows.Count>50000)throw new CardRuleException("Rapor 50.000 satır sınırını aşıyor; kısmi rapor üretilmedi.");
        }
        // With no matching cards, an empty snapshot is built for the mode so the client still
        // receives the dataset, report and columns.
        snapshot??=f.Mode switch{"reconciliation"=>new("DataSetFinans","CariHesapMutabakat","XtraReportCariHesapMutabakat",[Schema("CariHesapMutabakat",[])]),"babs"=>new("DataSetFinans","CariHesapBaBsMutabakat","XtraReportCariHesapBaBsMutabakat",[Schema("CariHesapBaBsMutabakat",[])]),"movements"=>new("CariRapor","CariHareketDokumu","XtraReportBosSerbestRapor",[CustomerGuideReportProjection.MovementListing(CustomerMenuReportRules.Guide(f,1),[],true)]),_=>throw new ErpAccessDeniedException()};
        // Movement listings put the two customer columns first, matching the keys added to each
        // row.
        var table=snapshot.Tables.Single();if(f.Mode=="movements")table=table with{Columns=[new("CariKodu","string"),new("CariAdi","string"),..table.Columns]};
        // The header carries only the number of cards read.
        return(new(new Dictionary<string,object?>{{"count",cards.Count}},snapshot with{Tables=[table with{Rows=rows}]},false),mutations);
    }
    /// <summary>
    /// The print module and type must agree with the mode: 4 for babs and 3 for reconciliation.
    /// Each customer's row is then recorded separately as a one-row table, all inside one
    /// transaction. Any failure leaves the transaction uncommitted, and disposing it rolls back
    /// every record written so far.
    /// </summary>
    internal async Task MenuRecordPrint(ReportPrintFilter input,ReportDataSnapshot printed,CancellationToken ct)
    {
        var filter=input.CustomerMenu??throw new ArgumentException("Cari menü rapor filtresi eksik.");CustomerMenuReportRules.Validate(filter);
        if(filter.Mode is not("reconciliation"or"babs"))return;
        if(input.Module!=2||input.Type!=(filter.Mode=="babs"?4:3))throw new ArgumentException("Mutabakat baskı modu geçersiz.");
        if(Demo)throw new CardRuleException("Örnek ortamda mutabakat kaydı oluşturulmaz.");
        var access=await Access(filter.Mode,ct);using var sources=Sources();var actual=await menu.FiiliGercekBelgeYapisiAsync(ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
        var current=await MenuRead(c,tx,access,filter,actual,sources.RootElement,ct);if(AccountingVoucherStore.Version(current.Item1.Snapshot)!=AccountingVoucherStore.Version(printed))throw new CardRuleException("Mutabakat verisi değişti. Yeniden raporlayın; baskı kaydı oluşturulmadı.");
        var store=new CustomerGuideReportStore(c,menu.SirketNo,settings.CommandTimeoutSeconds,access,tx);
        foreach(var(customerId,row)in current.Item2)await store.RecordPrint(CustomerMenuReportRules.Guide(filter,customerId),current.Item1.Snapshot.Tables.Single() with{Rows=[row]},menu.AktifKullanici.Id,menu.AktifKullanici.UserName,ct);
        await tx.CommitAsync(ct);
    }
}
