/*
 * Serves the service contract screens: listing, cards, saves, commands, maintenance records,
 * billing contract periods into sales invoices and removing those invoices. Each method first
 * checks a right on the screen code chosen by the periods flag, using Demand for reads and Write
 * with the request scope for changes. It then resolves the access context, opens a company
 * connection and hands the work to ServiceContractStore. Billing and invoice removal instead run
 * in one serializable transaction that reloads the contract graph, compares its version with the
 * client's, writes all changes plus a business log entry, and commits only at the end.
 */
using System; using System.Collections.Generic; using System.Data; using System.Linq; using System.Text.Json; using System.Threading; using System.Threading.Tasks; using Allevik.Platform.Application; using Microsoft.AspNetCore.Builder; using Microsoft.AspNetCore.Http; using Microsoft.AspNetCore.Routing; using Microsoft.Data.SqlClient;
namespace Allevik.Platform.Server; internal sealed class ServiceContractService(FormMenu menu, AccountingAuditService authorization, CrmAccess access, ErpDatabaseSettings settings, InvoiceEditorService invoices)
{FormMenu menu = menu;AccountingAuditService authorization = authorization;CrmAccess access = access;ErpDatabaseSettings settings = settings;InvoiceEditorService invoices = invoices;
/// <summary>
/// A true periods flag selects "2-2-9" and false selects "2-2-8". Every right check, access lookup
/// and generated invoice in this class uses this code, so the two screens are authorized
/// separately.
/// </summary>
static string Code(bool periods)=>periods?"2-2-9":"2-2-8";
/// <summary>
/// Reads the graph with no transaction. A period id that does not belong to the contract raises
/// access denied rather than not-found. The returned graph version is meant to come back in
/// DeleteInvoice's input for its version check.
/// </summary>
internal async Task<object> DeleteInvoicePreview(int id, int period, CancellationToken ct, bool periods=false){await access.Demand(Code(periods),"Duzenle",ct);var accessRight=await authorization.Access(Code(periods),ct,true);using var cn=menu.SirketBaglantisiOlustur();await cn.OpenAsync(ct);var graph=await new ServiceContractStore(cn,accessRight.Context,settings.CommandTimeoutSeconds).Graph(id,null,ct);var row=graph.Periods.SingleOrDefault(p=>MerchStore.Int(p,"Id")==period)??throw new ErpAccessDeniedException();var invoiceId=MerchStore.Int(row,"FaturaId");if(invoiceId<=0)throw new ArgumentException("Peryodun bağlı faturası yok.");return new{version=graph.Version,scope=access.Scope,invoice=await invoices.DeletePreview("sales",invoiceId,ct)};}
/// <summary>
/// The period's Faturalandi and FaturaId are cleared before the invoice is deleted, inside the same
/// transaction, so a failing DeleteInvoice rolls the unlink back too. A version mismatch gives 409
/// before anything is written.
/// </summary>
internal async Task<object> DeleteInvoice(ServiceContractInvoiceDelete input,CancellationToken ct,bool periods=false){await access.Write(Code(periods),"Duzenle",input.Scope,ct);if(!input.Confirmed)throw new ArgumentException("Fatura silme onayı gerekir.");var accessRight=await authorization.Access(Code(periods),ct,true);using var cn=menu.SirketBaglantisiOlustur();await cn.OpenAsync(ct);using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);var store=new ServiceContractStore(cn,accessRight.Context,settings.CommandTimeoutSeconds);var graph=await store.Graph(input.Id,tx,ct);if(graph.Version!=input.Version)throw new CardRuleException("Sözleşme değişti. Yeniden açın.",409);var row=graph.Periods.SingleOrDefault(p=>MerchStore.Int(p,"Id")==input.PeriodId)??throw new ErpAccessDeniedException();var invoiceId=MerchStore.Int(row,"FaturaId");if(invoiceId<=0)throw new ArgumentException("Bağlı fatura bulunamadı.");await SqlRowReader.Read(cn,tx,"UPDATE dbo.HizmetSozlesmePeryot SET Faturalandi=0,FaturaId=0 WHERE Id=@id AND SozlesmeId=@contract",settings.CommandTimeoutSeconds,ct,("@id",input.PeriodId),("@contract",input.Id));var result=await invoices.DeleteInvoice("sales",invoiceId,new(input.InvoiceVersion,true,input.StockWarningConfirmed,false),ct,cn,tx);await ErpBusinessLog.Write(cn,tx,settings.CommandTimeoutSeconds,accessRight.Context.Company,accessRight.Context.UserId,accessRight.Context.UserName,26,2,input.Id,"Sözleşme peryot faturası kaldırıldı",false,ct);await tx.CommitAsync(ct);return result;}
/// <summary>
/// Hidden invoices need the Hidden right. Every requested period id must exist in the loaded graph,
/// otherwise access is denied. A contract with no material lines cannot be billed.
/// </summary>
internal async Task<object> Bill(ServiceContractBilling input,CancellationToken ct,bool periods=false){await access.Write(Code(periods),"Duzenle",input.Scope,ct);if(input.PeriodIds is null||input.PeriodIds.Length==0)throw new ArgumentException("Faturalanacak peryotları seçiniz.");const int taxType=1;const int billType=8;var accessRight=await authorization.Access(Code(periods),ct,true);if(input.Hidden&&!accessRight.Hidden)throw new ErpAccessDeniedException();using var cn=menu.SirketBaglantisiOlustur();await cn.OpenAsync(ct);using var tx=(SqlTransaction)await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);var store=new ServiceContractStore(cn,accessRight.Context,settings.CommandTimeoutSeconds);var graph=await store.Graph(input.Id,tx,ct);if(graph.Version!=input.Version)throw new CardRuleException("Sözleşme veya peryotlar değişti. Yeniden açın.",409);if(input.PeriodIds.Any(id=>!graph.Periods.Any(p=>MerchStore.Int(p,"Id")==id)))throw new ErpAccessDeniedException();if(graph.Lines.Count==0)throw new ArgumentException("Sözleşmede faturalama için malzeme kalemi yok.");
// Builds the invoice lines once and reuses them for every selected period. Each material row is
// read with UPDLOCK,HOLDLOCK, so it stays locked until commit. The unit comes from Brm1, VAT from
// Kdv, and quantity and price from the contract line, with nulls treated as 0. Only the first line
// gets LineDescription: with two materials, the first carries it and the second has an empty
// description.
var lines=new List<InvoiceLineInput>();foreach(var line in graph.Lines){var stock=(await SqlRowReader.Read(cn,tx,"SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@id",settings.CommandTimeoutSeconds,ct,("@company",accessRight.Context.Company),("@id",MerchStore.Int(line,"MalzemeId")))).SingleOrDefault()??throw new ErpAccessDeniedException();lines.Add(new(0,MerchStore.Int(line,"MalzemeId"),Convert.ToString(stock.GetValueOrDefault("Brm1"))??string.Empty,Convert.ToDecimal(line.GetValueOrDefault("Miktar")??0),Convert.ToDecimal(line.GetValueOrDefault("Fiyat")??0),Convert.ToDecimal(stock.GetValueOrDefault("Kdv")??0),new decimal[6],lines.Count==0?input.LineDescription??"":"",1,taxType));}
var receipts=new List<InvoiceSaveReceipt>();
// Each selected period gets its own invoice. With three periods picked, three invoices share the
// same line set. A period already billed, by flag or by invoice id, throws 409 and rolls back the
// whole transaction, including invoices made earlier in this loop. The invoice date falls back to
// the period's Tarih, and the period is then marked billed with the new invoice id.
foreach(var row in graph.Periods.Where(p=>input.PeriodIds.Contains(MerchStore.Int(p,"Id")))){if(row.GetValueOrDefault("Faturalandi") is true||MerchStore.Int(row,"FaturaId")>0)throw new CardRuleException("Seçili peryot zaten faturalanmış.",409);var period=Convert.ToDateTime(row["Tarih"]);var invoice=await invoices.GeneratedSales(cn,tx,MerchStore.Int(graph.Header,"CariId"),billType,input.InvoiceDate??period,period,lines.ToArray(),input.Description??"","Sözleşme "+MerchStore.Text(graph.Header,"FisNo"),input.Hidden,input.Confirmations,ct,Code(periods));await SqlRowReader.Read(cn,tx,"UPDATE dbo.HizmetSozlesmePeryot SET Faturalandi=1,FaturaId=@invoice WHERE Id=@id AND SozlesmeId=@contract",settings.CommandTimeoutSeconds,ct,("@invoice",invoice.id),("@id",MerchStore.Int(row,"Id")),("@contract",input.Id));receipts.Add(invoice);}
// One log entry covers the whole batch and records the contract's FisNo and TurYazi. Nothing is
// visible to others until this commit.
await ErpBusinessLog.Write(cn,tx,settings.CommandTimeoutSeconds,accessRight.Context.Company,accessRight.Context.UserId,accessRight.Context.UserName,26,2,input.Id,"Sözleşme peryotları faturalandı",false,ct,details:ErpBusinessLog.Card(graph.Header.GetValueOrDefault("FisNo"),graph.Header.GetValueOrDefault("TurYazi")));await tx.CommitAsync(ct);return new{invoices=receipts};
}
/// <summary>
/// The connection is disposed only after the awaited action finishes, so the store must not keep
/// it. No transaction is opened here.
/// </summary>
async Task<T> WithStore<T>(bool periods,Func<ServiceContractStore,Task<T>> action,CancellationToken ct){var accessRight=await authorization.Access(Code(periods),ct,true);using var cn=menu.SirketBaglantisiOlustur();await cn.OpenAsync(ct);return await action(new(cn,accessRight.Context,settings.CommandTimeoutSeconds));}
/// <summary>
/// In demo mode rows stay null and the database is never queried. allScopes reflects the Hidden
/// right, and the actions flags tell the client which add, edit and delete buttons to allow.
/// </summary>
internal async Task<object> List(bool periods,CancellationToken ct){await access.Demand(Code(periods),"Oku",ct);var rows=authorization.Demo?null:AccountingAuditService.Wire(await WithStore(periods,s=>s.List(periods,ct),ct));return new{rows,scope=access.Scope,demo=authorization.Demo,allScopes=!authorization.Demo&&(await authorization.Access(Code(periods),ct,true)).Hidden,types=ServiceContractRules.Types,states=ServiceContractRules.States,periodTypes=ServiceContractRules.PeriodTypes,actions=new{add=await access.Allowed(Code(periods),"Ekle",ct),edit=await access.Allowed(Code(periods),"Duzenle",ct),delete=await access.Allowed(Code(periods),"Cikar",ct)}};}
/// <summary>
/// Id 0 denotes a new card, so it demands Ekle. readOnly is then computed from Ekle for new cards
/// and from Duzenle for existing ones.
/// </summary>
internal async Task<object> Card(int id,CancellationToken ct,bool periods=false){await access.Demand(Code(periods),id==0?"Ekle":"Oku",ct);var card=await WithStore(periods,s=>s.Card(id,ct),ct);return new{card,scope=access.Scope,allScopes=(await authorization.Access(Code(periods),ct,true)).Hidden,readOnly=!(await access.Allowed(Code(periods),id==0?"Ekle":"Duzenle",ct))};}
/// <summary>
/// The id decides the right: 0 needs Ekle, any other value needs Duzenle.
/// </summary>
internal async Task<object> Save(ServiceContractSave input,CancellationToken ct,bool periods=false){await access.Write(Code(periods),input.Id==0?"Ekle":"Duzenle",input.Scope,ct);var id=await WithStore(periods,s=>s.Save(input,ct),ct);return new{id};}
/// <summary>
/// "delete" and "delete-period" require Cikar, and every other action requires Duzenle.
/// </summary>
internal async Task<object> Command(bool periods,ServiceContractCommand input,CancellationToken ct){await access.Write(Code(periods),input.Action is "delete"or"delete-period"?"Cikar":"Duzenle",input.Scope,ct);await WithStore(periods,async s=>{await s.Command(input,ct);return true;},ct);return new{saved=true};}
/// <summary>
/// The optional periods query parameter defaults to false on every route, selecting the 2-2-8 code.
/// </summary>
internal static void Map(WebApplication app){
app.MapGet("/api/service-contracts",(bool? periods,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.List(periods??false,ct)));
app.MapGet("/api/service-contracts/maintenance/personnel",(bool? periods,string? search,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.MaintenancePersonnel(periods??false,search,ct)));
app.MapPost("/api/service-contracts/maintenance",(bool? periods,ServiceContractMaintenance input,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.SaveMaintenance(periods??false,input,ct)));
app.MapGet("/api/service-contracts/{id:int}/periods/{period:int}/maintenance",(int id,int period,bool? periods,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.MaintenanceCard(periods??false,id,period,ct)));
app.MapGet("/api/service-contracts/{id:int}",(int id,bool? periods,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.Card(id,ct,periods??false)));
app.MapPost("/api/service-contracts",(bool? periods,ServiceContractSave input,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.Save(input,ct,periods??false)));
app.MapPost("/api/service-contracts/command",(bool? periods,ServiceContractCommand input,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.Command(periods??false,input,ct)));
app.MapPost("/api/service-contracts/bill",(bool? periods,ServiceContractBilling input,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.Bill(input,ct,periods??false)));
app.MapPost("/api/service-contracts/invoice-delete",(bool? periods,ServiceContractInvoiceDelete input,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.DeleteInvoice(input,ct,periods??false)));
// The GET preview and the POST invoice-delete form a pair: the preview supplies the version the
// delete later checks.
app.MapGet("/api/service-contracts/{id:int}/periods/{period:int}/invoice-delete",(int id,int period,bool? periods,ServiceContractService s,CancellationToken ct)=>AccountingAuditService.Result(()=>s.DeleteInvoicePreview(id,period,ct,periods??false)));
}
/// <summary>
/// Reading needs Oku, while readOnly reports whether Duzenle is missing.
/// </summary>
internal async Task<object> MaintenanceCard(bool periods,int id,int period,CancellationToken ct){await access.Demand(Code(periods),"Oku",ct);var row=await WithStore(periods,s=>s.MaintenanceCard(id,period,ct),ct);return new{row,scope=access.Scope,readOnly=!await access.Allowed(Code(periods),"Duzenle",ct)};}
/// <summary>
/// The search text is passed to the store unchanged, null included.
/// </summary>
internal async Task<object> MaintenancePersonnel(bool periods,string? search,CancellationToken ct){await access.Demand(Code(periods),"Oku",ct);var rows=await WithStore(periods,s=>s.MaintenancePersonnel(search,ct),ct);return new{personnel=rows};}
/// <summary>
/// Saving maintenance needs Duzenle within the request scope.
/// </summary>
internal async Task<object> SaveMaintenance(bool periods,ServiceContractMaintenance input,CancellationToken ct){await access.Write(Code(periods),"Duzenle",input.Scope,ct);await WithStore(periods,async s=>{await s.SaveMaintenance(input,ct);return true;},ct);return new{saved=true};}
}
