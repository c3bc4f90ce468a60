/*
 * Builds printable report snapshots for several ERP report kinds, each through its own steps:
 * check that the filter fits the module and type, check the active user's rights, read rows over a
 * company connection, and wrap them in a ReportDataSnapshot. The snapshot carries a dataset name,
 * a member name, a report class and its tables. The options methods build a filter dated today so
 * they can reuse the same access checks, then return anonymous objects listing the selectable
 * accounts and the hidden-document flags. Hidden-document rights and the company header both come
 * from BooksBankFlags, which reads the system database.
 */
using System.Data;
using Allevik.Platform.Application;
using Allevik.Platform.Application.PreAccounting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;
internal sealed partial class ReportSnapshotReader:IReportSnapshotSource{
/// <summary>
/// These fields hold the injected services. Those reached through a null check (financeFive,
/// invoicePrint, accounting, configuration, chequeWorkspace) throw InvalidOperationException at
/// call time if absent, rather than at construction.
/// </summary>
FormMenu menu=menu;ErpIdentityService identities=identities;ErpDatabaseSettings settings=settings;ReportDataCatalog catalog=catalog;
InvoiceEditorService dispatches=dispatches;IConfiguration configuration=configuration;AccountingVoucherService accounting=accounting;
InvoiceEditorService invoicePrint=invoicePrint;IConfiguration invoicePrintConfiguration=invoicePrintConfiguration;
OrderEditorService orders=orders;CustomerStatementService statements=statements;CustomerGuideReportService guideReports=guideReports;ChequeReceiptService cheques=cheques;RiskAnalysisService riskAnalysis=riskAnalysis;
ChequeWorkspaceService chequeWorkspace=chequeWorkspace;BankService bankVouchers=bankVouchers;
QuoteContractService quotes=quotes;PersonnelService personnel=personnel;FixedAssetService fixedAssets=fixedAssets;CustomerMenuReportService customerMenuReports=customerMenuReports;
FinanceFiveService financeFive=financeFive;RestaurantService restaurant=restaurant;ServiceMaintenanceService maintenance=maintenance;ProductionRecipeService production=production;ProductionDocumentService productions=productions;
ProductionCostingService costing=costing;DekontService dekont=dekont;
/// <summary>
/// Delegates straight to the finance service; the only local work is the null guard.
/// </summary>
Task<ReportDataSnapshot> FinancePrint(ReportPrintFilter input,CancellationToken ct)=>(financeFive?? throw new InvalidOperationException("Finans rapor servisi bulunamadı.")).Print(input,ct);
/// <summary>Faturadan muhasebe fişi baskısı; fiş yalnız seçili faturalara aitse basılır.</summary>
Task<string?> InvoiceAccountingProgram(ReportPrintFilter input,CancellationToken ct)=>InvoiceAccountingProgram(input,(kind,ids,token)=>(invoicePrint?? throw new InvalidOperationException("Fatura baskı servisi bulunamadı.")).AccountingPrintSelection(kind,ids,token),ct);
/// <summary>
/// Static and given the selection reader as a delegate, so the checks run without a live invoice
/// service.
/// </summary>
internal static async Task<string?> InvoiceAccountingProgram(ReportPrintFilter input,Func<string,int[],CancellationToken,Task<InvoiceAccountingPrintSelection>> read,CancellationToken ct){
 // With neither an invoice kind nor invoice ids set, no invoice context applies and null is
 // returned instead of a program code.
 if(input.InvoiceKind is null&&input.InvoiceIds is null)return null;
 // A partial context is rejected: a kind with null ids, a module other than 11, a type other than
 // 1, or a kind other than "sales" or "purchases" all throw.
 if(input.Module!=11||input.Type!=1||input.InvoiceKind is not("sales"or"purchases")||input.InvoiceIds is null)throw new ArgumentException("Fatura muhasebe fişi baskı bağlamı geçersiz.");
 var selection=await read(input.InvoiceKind,input.InvoiceIds,ct);
 // The requested voucher must belong to the selected invoices; otherwise access is denied even
 // though the invoices themselves were readable.
 if(!selection.VoucherIds.Contains(input.DocumentId))throw new ErpAccessDeniedException();
 // The program code depends only on the kind: "sales" gives "2-2-1" and "purchases" gives "3-2-1".
 return input.InvoiceKind=="sales"?"2-2-1":"3-2-1";
}
AccountingVoucherService Accounting()=>accounting??throw new InvalidOperationException("Muhasebe rapor servisi bulunamadı.");
/// <summary>
/// Creates a fresh statement service on each call, with a nested service built from the same menu,
/// settings and configuration; configuration must be present.
/// </summary>
AccountingStatementService Statements()=>new(menu,settings,new(menu,identities,settings,configuration??throw new InvalidOperationException("Rapor yapılandırması bulunamadı.")));
/// <summary>Aktarım çıktısını okur; seçili satırlar verilirse sürüm denetlenir ve yalnız o satırlar basılır.</summary>
async Task<(AccountingVoucherContext Context,ReportDataSnapshot Snapshot)> TransferPrint(ReportPrintFilter input,CancellationToken ct){
// Validation runs before any database access, and the transfer filter is then assumed non-null.
AccountingTransferPrint.Validate(input);var filter=input.AccountingTransfer!;
var context=await Accounting().TransferAccess(filter.Mode,"Oku",ct);
// Hidden value 2 is allowed only when the context grants hidden-document rights.
if(filter.Hidden==2&&!context.CanHidden)throw new ErpAccessDeniedException();
await using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
// The report read and the version check run inside one serializable transaction, so the rows
// compared are the rows printed.
await using SqlTransaction tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
var table=await new AccountingTransferStore(connection,tx,context,settings.CommandTimeoutSeconds).Report(filter,ct);
if(input.AccountingTransferRows is not null){
// Hashes the wire form of the freshly read table so it can be compared with the version the client
// saw when it chose its rows.
string visible=AccountingVoucherStore.Version(System.Text.Json.JsonSerializer.SerializeToElement(AccountingTransferStore.Wire(table)));
// A mismatch means the data changed after the client prepared the report; the 409 status tells it
// to rebuild.
if(visible!=input.AccountingTransferVersion)throw new CardRuleException("Rapor verileri değişti. Raporu yeniden hazırlayın.",409);
// Clone copies only the schema, so copy starts empty and receives just the chosen rows.
var selected=input.AccountingTransferRows.ToHashSet();var copy=table.Clone();
// Selected numbers are 1-based row positions: selecting [1,3] keeps table rows 0 and 2 in their
// original order. Duplicate numbers collapse in the set, and numbers outside the table are
// ignored.
for(int i=0;i<table.Rows.Count;i++)if(selected.Contains(i+1))copy.ImportRow(table.Rows[i]);
table=copy;
}
// Commits the read-only transaction before building the snapshot from the possibly filtered table.
await tx.CommitAsync(ct);return(context,AccountingTransferPrint.Create(table,filter.Mode));
}
/// <summary>Tarih aralıklı mizan baskıları (11/2, 11/8): mizan ekranının satırları, modun programıyla.</summary>
internal static bool TrialMode(int module,int type)=>module==11&&type is 2 or 8;
async Task<(AccountingVoucherContext Context,ReportDataSnapshot Snapshot)> TrialPrint(ReportPrintFilter input,CancellationToken ct){
// Every account of the range is totalled, so no body filter applies; the trial balance has no hidden-only view.
if(input.DocumentId!=0||input.CustomerId!=0||(input.CashIds is{Length:>0})||(input.MaterialIds is{Length:>0})||(input.ProjectIds is{Length:>0})||input.Departments is{Length:>0}||input.Visibility=="hidden")throw new ArgumentException("Mizan için tarih aralığı ve belge görünümü (tümü veya normal) seçin.");
// The program code for the permission check comes from the catalog mode for this module and type.
var mode=ReportDataCatalog.Mode(input.Module,input.Type);var context=await Accounting().Context(mode.Program,"Oku",ct);
// "all" counts hidden lines where the user holds the hidden-document right, "normal" leaves them out.
var lines=await Accounting().ReportLines(context,input.From!.Value.ToDateTime(TimeOnly.MinValue),input.To!.Value.ToDateTime(TimeOnly.MinValue),null,null,input.Visibility=="all"&&context.CanHidden,ct);
// The snapshot holds a single table built from the trial rows; its dataset, member and report
// class all come from the same mode.
return(context,new(mode.DataSet,mode.Member,mode.ReportClass,[catalog.Table(mode.DataSet,mode.Member,AccountingVoucherService.TrialRows(lines,0))]));
}
/// <summary>
/// The interface member forwards unchanged to the class's own Read overload.
/// </summary>
Task<ReportDataSnapshot> IReportSnapshotSource.Read(ReportPrintFilter input,CancellationToken ct)=>Read(input,ct);
/// <summary>
/// Builds a new balance plan service on each call; missing configuration throws here.
/// </summary>
BalancePlanService BalancePlanService()=>new(menu,identities,settings,configuration??throw new InvalidOperationException("Bilanço yapılandırması bulunamadı."),new(settings));
async Task<ReportDataSnapshot> BalancePlanReport(ReportPrintFilter f,CancellationToken ct){
 // Saklı plan çıktısında gövde filtresi yoktur.
 if(f.DocumentId!=0||f.CustomerId!=0||(f.CashIds is{Length:>0})||(f.MaterialIds is{Length:>0})||f.Departments is{Length:>0}||(f.ProjectIds is{Length:>0})||f.Visibility!="all")throw new ArgumentException("Bilanço çıktısı kayıtlı bilanço planının tamamından üretilir.");
 // The read right is checked before any connection is opened.
 var ctx=await BalancePlanService().Access("Oku",ct);
 await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
 // A null argument reads the whole stored plan, as the validation above requires.
 var rows=await new BalancePlanStore(c,ctx,settings.CommandTimeoutSeconds).Read(null,ct);
// Maps each row dictionary to a print row. "Aktif" becomes null when missing or not a bool, and
// the text and amount columns go through the S and Dec helpers.
return BalancePlanPrint.Create(rows.Select(r=>new BalancePlanPrintRow(S(r,"Kod"),S(r,"Adi"),S(r,"Grup"),S(r,"AltGrup"),r.GetValueOrDefault("Aktif")as bool?,S(r,"NameEnglish"),Dec(r,"MevcutDonem"),Dec(r,"OncekiDonem"),S(r,"MevcutDonemTarihleri"),S(r,"OncekiDonemTarihleri"))).ToArray());
}
/// <summary>
/// Bank balance status is module 7, type 2.
/// </summary>
internal static bool BankBalanceMode(int module,int type)=>module==7&&type==2;
internal static void ValidateBankStatus(ReportPrintFilter input){
// Only a single cut-off date is allowed, so From must equal To. Any body filter, invoice context
// or PendingOnly flag is rejected.
if(!BankBalanceMode(input.Module,input.Type)||input.CustomerId!=0||(input.CashIds is{Length:>0})||(input.MaterialIds is{Length:>0})||(input.ProjectIds is{Length:>0})||(input.Departments is{Length:>0})||input.InvoiceKind is not null||input.InvoiceIds is not null||input.PendingOnly||input.From!=input.To)throw new ArgumentException("Banka hesap durumları için son tarih, banka hesabı, hesap türleri ve G.B türü seçin.");
}

async Task<CustomerAccess> BankStatusAccess(ReportPrintFilter input,CancellationToken ct){
ValidateBankStatus(input);
// Loads the menu before reading the active user; no user means access is denied.
await menu.YukleAsync(ct);var user=menu.AktifKullanici??throw new ErpAccessDeniedException();
// Both company use and read permission on program "4-3-23" are required.
if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,"Oku",ct,"4-3-23"))throw new ErpAccessDeniedException();
var access=await identities.CustomersAsync(user,menu.SirketNo,ct,"4-3-23");
var flags=await BooksBankFlags(ct);
// Hidden visibility is allowed only for users with hidden-document usage.
if(input.Visibility=="hidden"&&!flags.HiddenUsage)throw new ErpAccessDeniedException();
return access;
}
async Task<object> BankStatusOptions(CancellationToken ct){
var today=DateOnly.FromDateTime(DateTime.Today);
// A default filter for module 7, type 2, dated today on both ends so it passes the single-date
// rule, lets the options call reuse the full access check.
var access=await BankStatusAccess(new(7,2,0,false,null,1,today,today,null,0,0,"all",null,null,null,false,0,0,0,null,null,null,true,false,false,0,false,0,null,null,null,null,null,0,null,false,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,0),ct);
var flags=await BooksBankFlags(ct);
await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
var rows=await new BankBalanceReportStore(c,menu.SirketNo,access,settings.CommandTimeoutSeconds).Options(ct);
// Returns the accounts together with the static account types and the hidden-document flags the
// client needs to build its selectors.
return new{accounts=rows,accountTypes=Application.BankRules.AccountTypes,allow=flags.HiddenUsage,hiddenCompanies=flags.HiddenCompanies};
}
/// <summary>
/// Books are module 11, types 3 and 4; the bank statement is module 7, type 1.
/// </summary>
internal static bool BooksBankMode(int module,int type)=>(module==11&&type is>=3 and<=4)||module==7&&type==1;
internal static void ValidateBooksBank(ReportPrintFilter f,bool options=false){
// Books need DocumentId 0. The bank statement needs a positive DocumentId, except when options is
// true, where the default filter carries 0.
if(!BooksBankMode(f.Module,f.Type)||(f.Module==11&&f.DocumentId!=0)||(f.Module==7&&!options&&f.DocumentId<=0)||f.CustomerId!=0||(f.CashIds is{Length:>0})||(f.MaterialIds is{Length:>0})||(f.ProjectIds is{Length:>0})||(f.Departments is{Length:>0})||f.InvoiceKind is not null||f.InvoiceIds is not null)throw new ArgumentException("Defter için tarih ve belge görünümü; banka ekstresi için ayrıca tek banka hesabı seçin.");
}

async Task<CustomerAccess> BooksBankAccess(ReportPrintFilter f,CancellationToken ct,bool options=false){
ValidateBooksBank(f,options);await menu.YukleAsync(ct);
var user=menu.AktifKullanici??throw new ErpAccessDeniedException();var mode=ReportDataCatalog.Mode(f.Module,f.Type);
// Unlike bank status, the program code comes from the catalog mode, so each of these reports
// checks its own right.
if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,"Oku",ct,mode.Program))throw new ErpAccessDeniedException();
var access=await identities.CustomersAsync(user,menu.SirketNo,ct,mode.Program);
var flags=await BooksBankFlags(ct);
if(f.Visibility=="hidden"&&!flags.HiddenUsage)throw new ErpAccessDeniedException();
return access;
}
/// <summary>Gizli belge kullanımını ve şirketin adı, ticari unvanı ile vergi numarasını okur.</summary>
async Task<(bool HiddenUsage,bool HiddenCompanies,string Title,string Strong,string Tax)> BooksBankFlags(CancellationToken ct){
// These flags live in the system database, not the company database.
await using var sys=menu.SistemBaglantisiOlustur();await sys.OpenAsync(ct);
// Single throws if the active user has no row.
var user=(await SqlRowReader.Read(sys,null,"SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifKullanici!.Id))).Single();
var company=(await SqlRowReader.Read(sys,null,"SELECT Adi,TicariUnvani,GizliBelgeYapisiFiiliGercekSeklindeOlsun,VNo FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket!.Id))).Single();
// Admins always count as having hidden usage. A non-bool value such as DBNull counts as false, and
// null text becomes an empty string.
return(menu.AktifKullanici!.Admin||(user["GizliBelgeKullanimi"]is bool v&&v),company["GizliBelgeYapisiFiiliGercekSeklindeOlsun"]is bool s&&s,Convert.ToString(company["Adi"])??"",Convert.ToString(company["TicariUnvani"])??"",Convert.ToString(company["VNo"])??"");
}
async Task<object> BooksBankOptions(int module,int type,CancellationToken ct){
// Passes options as true so the default filter with DocumentId 0 passes validation for module 7.
var today=DateOnly.FromDateTime(DateTime.Today);var access=await BooksBankAccess(new(module,type,0,false,null,1,today,today,null,0,0,"all",null,null,null,false,0,0,0,null,null,null,true,false,false,0,false,0,null,null,null,null,null,0,null,false,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,0),ct,true);
var flags=await BooksBankFlags(ct);
await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
// Only the bank statement has an account list; books get an empty list.
var accounts=module==7?await new BooksBankReportStore(c,menu.SirketNo,access,settings.CommandTimeoutSeconds,flags.HiddenUsage,flags.HiddenCompanies).Accounts(ct):new List<Dictionary<string,object?>>();
return new{accounts,allow=flags.HiddenUsage,hiddenCompanies=flags.HiddenCompanies};
}
async Task<ReportDataSnapshot> BooksBank(ReportPrintFilter input,CustomerAccess access,CancellationToken ct){
var flags=await BooksBankFlags(ct);
// Repeats the hidden check here because this method receives access prepared elsewhere.
if(input.Visibility=="hidden"&&!flags.HiddenUsage)throw new ErpAccessDeniedException();
await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
var store=new BooksBankReportStore(c,menu.SirketNo,access,settings.CommandTimeoutSeconds,flags.HiddenUsage,flags.HiddenCompanies);
var mode=ReportDataCatalog.Mode(input.Module,input.Type);
// Bank rows also receive the company name and trade title; book rows need only the filter.
var rows=input.Module==7?await store.Bank(input,flags.Title,flags.Strong,ct):await store.Books(input,ct);
// Bank rows use the store's fixed columns, while book rows get their columns from the catalog.
var data=input.Module==7?new ReportDataTable(mode.Member,BooksBankReportStore.BankColumns,rows):catalog.Table(mode.DataSet,mode.Member,rows);
// Adds a one-row company table. Unvan is the trade title unless it is blank, in which case it
// falls back to the name. For example, a blank trade title with name "A" gives "A".
return new(mode.DataSet,mode.Member,mode.ReportClass,[data,new ReportDataTable("WebReportCompany",[new ReportDataColumn("Unvan","string"),new ReportDataColumn("VergiNo","string")],[new(){["Unvan"]=string.IsNullOrWhiteSpace(flags.Strong)?flags.Title:flags.Strong,["VergiNo"]=$"Vergi No : {flags.Tax}"}])]);
}
/// <summary>Tahsilat ve ödeme makbuzu baskı yolu.</summary>
async Task<ReportDataSnapshot> CashReceipt(ReportPrintFilter input,CustomerAccess access,CancellationToken ct){
    // Makbuz yalnız tek kasa + tek hareket bağlamı üretir.
    if(input.DocumentId<=0||input.CashIds is not{Length:1}||input.CustomerId!=0||(input.MaterialIds is{Length:>0})||(input.ProjectIds is{Length:>0})||input.Departments is{Length:>0}||input.Visibility!="all")throw new ArgumentException("Makbuz için tek cari hareket ve ilgili kasa seçin.");
    var user=menu.AktifKullanici!;
    // The system connection is disposed before the company connection opens. A non-admin user with
    // amount fields closed is denied; a null column value does not block.
    await using(var system=menu.SistemBaglantisiOlustur()){await system.OpenAsync(ct);var u=(await SqlRowReader.Read(system,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id))).Single();if(!user.Admin&&u["DigerYetkiFiyatTutarsalAlanlarKapali"]is true)throw new ErpAccessDeniedException();}
    await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
// Kasa bağlamı yetkili cari, departman ve gizli belge türleri kapsamıyla kurulur.
var context=new CashWriteContext(menu.SirketNo,menu.AktifSirket!.Id,user.Id,user.DisplayName,access.Unrestricted,false,false,access.Codes,access.Departments,false,false,false,access.HiddenTypes,false,false,false,false,false,null,false,0,false);
// Reads from the only selected cash box, with the document id and type; the callback does nothing.
var data=await new CashDocumentStore(c,context,settings.CommandTimeoutSeconds,()=>{}).ReceiptData(input.CashIds[0],input.DocumentId,input.Type,ct);
// Its result is not used, so it is called for its effect on data, with configuration passed in.
CustomerReceiptReader.AmountWords(data,configuration);
// Dataset, member and report class names are fixed for every receipt.
return new("CariTahsilatMakbuzu","Table1","XtraReportBosSerbestRapor",[data]);
}
/// <summary>Çek/senet rapor yolu.</summary>
Task<ReportDataSnapshot> ChequeReport(ReportPrintFilter input,CancellationToken ct)=>input.Type is 5 or 11?(chequeWorkspace??throw new InvalidOperationException("Çek/senet kart çıktı servisi bulunamadı.")).Report(input,catalog,ct):Cheques().Report(input,catalog,ct);
}
