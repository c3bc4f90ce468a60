/*
 * Serves the order editor's server-side calls on existing orders. These cover checking imported
 * draft amounts, reporting form permissions, loading an order for edit, copy or inspection,
 * previewing and applying actions, auditing order links, and location, linked-invoice and workflow
 * requests. Each entry point resolves access through Authorize, builds a write context from the
 * active user and opens a company connection. It then hands the work to OrderSaveStore or a
 * reader. Apply, Location and Workflow also pass the store a callback that runs Authorize again
 * and demands the result through OperationAuthorityScope against the access captured at the start.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Allevik.Platform.Server;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// Accepts only VAT-excluded drafts. Unless tahtakale is set, the draft currency must have Type
    /// 1 and Rate 1. Lines are rejected if any of these fail: unit length 1–50, unit sequence and
    /// factor of 1, exactly six discount slots, zero withholding, a non-"local" price mode, and a
    /// nonzero quantity unless native or tahtakale.
    /// </summary>
    static OrderAmounts ImportDecimalAmounts(OrderDraft draft, bool native, bool tahtakale = false)
    {
        if (draft.VatIncluded || (!tahtakale && draft.Currency is { } currency && (currency.Type != 1 || currency.Rate != 1m))) throw new ArgumentException("Kaynak aktarım hesabı TL/kur1 ve KDV hariçtir.");
        if (draft.Lines.Any(l=>l is null || l.MaterialId<=0 || l.Unit?.Length is null or > 50 || l.UnitSequence!=1 || l.UnitFactor!=1m || (!native && !tahtakale && l.Quantity==0) || l.Discounts is not {Length:6} || l.Description?.Length>1000 || l.WithholdingPay!=0m || l.WithholdingDenominator != 0m||l.PriceMode=="local")) throw new ArgumentException("Kaynak aktarım kaleminin birim, miktar, iskonto veya mali bağlamı geçersiz.");
        // When native is set, ErpImportedInvoiceRules is tried first and OrderImportRules is the
        // fallback if it returns null. Currency falls back from line to draft to (1,1). Foreign
        // figures divide by that rate, so a price of 10 and a total of 20 at rate 2 give 5 and 10.
        var lines=draft.Lines.Select(l=>{var imported=native?ErpImportedInvoiceRules.Amounts(l.Quantity,l.Price,l.Vat,l.Discounts):null;var a=imported is null?OrderImportRules.Amounts(l.Quantity,l.Price,l.Vat,l.Discounts):new ImportAmounts(imported.Gross,imported.Discount,imported.Net,imported.Tax,imported.Total);var c=l.Currency??draft.Currency??new InvoiceCurrency(1,1m);InvoiceCurrencyRules.Validate(c);return new OrderLineAmounts(a.Gross,a.Discount,a.Net,a.Tax,0m,a.Total,l.Price,l.Price/c.Rate,a.Total/c.Rate);}).ToArray();
        // The grand foreign total divides the summed local totals by the draft rate, not by each
        // line's own rate, and uses 1 when the draft has no currency.
        return new(lines,lines.Sum(l=>l.Gross),lines.Sum(l=>l.Discount),lines.Sum(l=>l.Net),lines.Sum(l=>l.Tax),0m,lines.Sum(l=>l.Total),lines.Sum(l=>l.Total)/(draft.Currency?.Rate??1m));
    }
    /// <summary>
    /// The active user must still resolve through identities, or access is denied. The context
    /// combines company number and id, user identity and admin flag, and the three access parts
    /// from Authorize.
    /// </summary>
    async Task<OrderWriteContext> WriteContext(OrderEditorContext access,CancellationToken ct)
    {var user=await identities.FindAsync(forms.AktifKullanici.Id,ct)??throw new ErpAccessDeniedException();return new(forms.SirketNo,forms.AktifSirket.Id,user.Id,user.UserName,user.Admin,access.Access,access.Company,access.User);}
    /// <summary>
    /// Demo mode and a missing rules validator both fail with 409 before any database work.
    /// Otherwise the validator's Verify runs.
    /// </summary>
    void DemandLive()
    {if(Demo)throw new CardRuleException("Örnek ortamda sipariş değiştirilemez.",409);if(rules is null)throw new CardRuleException("Sipariş kaynak doğrulayıcısı bulunamadı.",409);rules.Verify();}
    /// <summary>
    /// Demo mode answers with fixed flags without loading forms. Otherwise each flag is a separate
    /// check of "Ekle", "Duzenle" or "Cikar" against the program of the requested document type.
    /// </summary>
    internal async Task<object> Permissions(string kind,CancellationToken ct)
    {var mode=OrderDocumentTypes.Get(kind);if(Demo)return new{create=true,update=false,delete=false};await forms.YukleAsync(ct);var user=await identities.FindAsync(forms.AktifKullanici.Id,ct)??throw new ErpAccessDeniedException();await identities.CustomersAsync(user,forms.SirketNo,ct,mode.Program);return new{create=await identities.CustomerPermission(user,"Ekle",ct,mode.Program),update=await identities.CustomerPermission(user,"Duzenle",ct,mode.Program),delete=await identities.CustomerPermission(user,"Cikar",ct,mode.Program)};}
    /// <summary>
    /// Maps the mode to the permission it needs: inspect needs "Oku", copy needs "Ekle" and edit
    /// needs "Duzenle". The model from Open is serialized with web (camelCase) options into a JSON
    /// object that the rest of the method extends.
    /// </summary>
    internal async Task<object> Existing(string kind,int id,string operation,CancellationToken ct,bool mobileApproval=false)
    {if(id<=0||operation is not ("edit" or "copy" or "inspect"))throw new ArgumentException("Sipariş ve form modu geçersiz.");DemandLive();var readOnly=operation=="inspect";var permission=readOnly?"Oku":operation=="copy"?"Ekle":"Duzenle";await MobileContext(kind,mobileApproval,ct);var access=await Authorize(kind,ct,permission);var model=JsonSerializer.SerializeToNode(await Open(kind,ct,permission),new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();
var context=await WriteContext(access,ct);
// The whole load runs in one serializable transaction. Copy must pass ValidateEditable on the
// source. Edit instead collects a restriction message, which may be null. Inspect runs neither
// check.
using var connection=forms.SirketBaglantisiOlustur();await connection.OpenAsync(ct);await using var transaction=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var store=new OrderSaveStore(connection,context,erpOptions.CommandTimeoutSeconds,rules.Verify);store.MobileWorkflow(mobileApproval);var graph=await store.LoadGraph(transaction,kind,id,ct);string? restriction=null;if(!readOnly){if(operation=="copy")await store.ValidateEditable(transaction,graph,true,ct,false);else restriction=await store.EditRestriction(transaction,graph,ct);}
// Header keys become case-insensitive. A copy clears the number and completion state, and a
// missing requested delivery date defaults to the document date.
var header=new Dictionary<string,object?>(graph.Header,StringComparer.OrdinalIgnoreCase);var copy=operation=="copy";if(copy){header["No"]="";header["GerceklesmeDurumu"]=0;}if(header.GetValueOrDefault("IstenilenTeslimTarihi")==null)header["IstenilenTeslimTarihi"]=header.GetValueOrDefault("Tarih");
// A missing hidden-document flag becomes false unless the company setting is true, in which case
// it stays null.
if(header.GetValueOrDefault("GizliBelge")==null&&access.Company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun")is not true)header["GizliBelge"]=false;
var lines=new List<Dictionary<string,object?>>();
// Price precision is read once for the order detail table and attached to every line.
var scale=await ErpPricePrecision.Read(connection,"SiparisDetaylari",ct,transaction);
// Each material is read under HOLDLOCK, scoped to the company, and a missing card denies access.
// CheckCard sees a copy forced to active, so inactivity alone does not fail it. In edit mode an
// inactive card or Turu 5 sets a restriction, and ??= keeps any message already returned by
// EditRestriction.
foreach(var original in graph.Lines){var material=(await SqlRowReader.Read(connection,transaction,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company",erpOptions.CommandTimeoutSeconds,ct,("@id",(int)N(original,"MalzemeId")),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();CheckCard(new(material){["Aktif"]=true},context.Access,false);if(!readOnly&&!copy&&(material.GetValueOrDefault("Aktif")is bool a&&!a||N(material,"Turu")==5)){restriction??="Pasif veya siparişte kullanılamayan malzeme kartının mali alanları değiştirilemez.";}
// A copy clears line identities, realized quantities, the quote link and the serial GUID, so the
// new order starts unlinked.
var value=new Dictionary<string,object?>(original,StringComparer.OrdinalIgnoreCase){["Kodu"]=S(material,"Kodu"),["MalzemeAdi"]=S(material,"Adi"),["units"]=InvoiceUnits.Read(material),["priceScale"]=scale,["materialVersion"]=OrderSaveStore.MaterialVersion(material),["WebSerialTracked"]=material.GetValueOrDefault("TeknikServisTakipli")is true};if(copy){value["ID"]=0;value["SiparisId"]=0;value["GerceklesenMiktar"]=0;value["GerceklesenAnaMiktar"]=0;value["TeklifDetayId"]=0;value["MalzemeSeriGuid"]="";}
lines.Add(value);}
// The customer is looked up only for a nonzero CariId. When no row is found, customerName becomes
// empty.
var customer=(int)N(header,"CariId")==0?null:(await SqlRowReader.Read(connection,transaction,"SELECT Kodu,Adi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",erpOptions.CommandTimeoutSeconds,ct,("@id",(int)N(header,"CariId")),("@company",context.Company))).SingleOrDefault();
// preserveLinked is true exactly when some restriction was found. A copy gets no attachments and
// no loading orders.
model["attachments"]=JsonSerializer.SerializeToNode((copy?[]:graph.Documents.Select(d=>(object)new{id=(int)N(d,"Id"),fileName=S(d,"DosyaAdi"),description=S(d,"Aciklama")}).ToArray()));model["mobileApproval"]=mobileApproval;model["preserveLinked"]=restriction!=null;model["editRestriction"]=restriction;model["loadingOrders"]=JsonSerializer.SerializeToNode(copy?Array.Empty<OrderLoadingReference>():await store.LoadingOrders(transaction,graph,ct),new JsonSerializerOptions(JsonSerializerDefaults.Web));
// A copy gets id 0 and an empty version, and the source's id and version move to copyFromId and
// copyVersion. A customer with code C01 and name Acme shows as "C01 · Acme".
model["header"]=JsonSerializer.SerializeToNode(header);model["lines"]=JsonSerializer.SerializeToNode(lines,new JsonSerializerOptions(JsonSerializerDefaults.Web));model["operation"]=operation;model["id"]=copy?0:id;model["version"]=copy?"":store.Version(graph);model["copyFromId"]=copy?id:0;model["copyVersion"]=copy?store.Version(graph):"";model["customerName"]=customer==null?"":S(customer,"Kodu")+" · "+S(customer,"Adi");
// The template id is zeroed for a copy only when the company disables copy increments. Otherwise
// it comes from the stored header.
model["preferredTemplateId"]=copy&&access.Company.GetValueOrDefault("DinamikNumaraSablonuKopyalamaliArttirimDevreDisi")is true?0:(int)N(graph.Header,"DinamikNumaraSablonuId");
// Inspection always answers canSave false with a single blocker message.
model["readOnly"]=readOnly;if(readOnly){model["canSave"]=false;model["blockers"]=JsonSerializer.SerializeToNode(new[]{"Sipariş inceleme modunda; değişiklik yapılamaz."});}
// Verification runs again after all reads. The transaction is committed even for inspection, which
// ends it and releases its locks.
rules.Verify();
await transaction.CommitAsync(ct);return model;}
    /// <summary>
    /// Both the preview and the apply call require "Cikar" and a live environment, and the store
    /// manages any transaction. Apply also gets the re-authorization callback.
    /// </summary>
    internal async Task<object>ActionPreview(string kind,int id,string action,CancellationToken ct,bool rejectApproval=false){if(id<=0)throw new ArgumentException("Sipariş seçin.");DemandLive();var access=await Authorize(kind,ct,"Cikar");using var connection=forms.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return await new OrderSaveStore(connection,await WriteContext(access,ct),erpOptions.CommandTimeoutSeconds,rules.Verify).Preview(kind,id,action,ct,rejectApproval);}internal async Task<object>ApplyAction(string kind,int id,string action,OrderActionInput input,CancellationToken ct,bool rejectApproval=false){if(id<=0)throw new ArgumentException("Sipariş seçin.");DemandLive();var access=await Authorize(kind,ct,"Cikar");using var connection=forms.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return await new OrderSaveStore(connection,await WriteContext(access,ct),erpOptions.CommandTimeoutSeconds,rules.Verify).Apply(kind,id,action,input,ct,async()=>OperationAuthorityScope.Demand(access,await Authorize(kind,ct,"Cikar")),rejectApproval);}
    /// <summary>
    /// Dates must fall in years 1753–9998, and status and type must be 0–2. Reversed dates are
    /// swapped. Demo mode returns an empty list.
    /// </summary>
    internal async Task<object> LinkAudit(OrderLinkAuditFilter input,CancellationToken ct)
    {if(input.From.Year<1753||input.To.Year>9998||input.Status is < 0 or > 2||input.Type is < 0 or > 2)throw new ArgumentException("Bağlantı denetimi filtreleri geçersiz.");if(input.From.Date>input.To.Date)input=input with{From=input.To,To=input.From};if(Demo)return new{items=Array.Empty<object>(),money=true,codes=true};
        // Type 0 tries both kinds and skips a kind the user cannot read. Type 2 means sales and
        // type 1 purchases, and a denial there is rethrown. No readable kind means denial.
        var contexts=new Dictionary<string,OrderEditorContext>();foreach(var kind in new[]{"sales","purchases"}.Where(k=>input.Type==0||input.Type==(k=="sales"?2:1)))try{contexts[kind]=await Authorize(kind,ct,"Oku",true);}catch(ErpAccessDeniedException){if(input.Type != 0)throw;}if(contexts.Count==0)throw new ErpAccessDeniedException();
// Amounts are shown to admins, or when no authorized context's user has price fields closed.
var money=forms.AktifKullanici.Admin||contexts.Values.All(a=>a.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true);
// Fatura veya cari kodu okuma yetkisi yoksa ilgili kanıt da açılmaz; sipariş kendi formundan ayrıca yetkilendirilir.
var related=new Dictionary<string,CustomerAccess>();foreach(var program in new[]{"2-2-1","3-2-1","2-2-2","3-2-2","2-2-14","3-2-5","3-2-6","2-2-6"}){if(!await identities.CustomerPermission(forms.AktifKullanici,"Oku",ct,program))continue;related[program]=await identities.CustomersAsync(forms.AktifKullanici,forms.SirketNo,ct,program);}
// The audit results are read first, and then read access to each kind is demanded again before
// anything is returned. Location requires the Professional edition. LinkedInvoices loads the order
// graph inside a repeatable-read transaction, then fetches 101 rows so that more than 100 links
// fail with 409 instead of returning a partial list. Workflow needs "Oku" when no input is given
// and "Duzenle" otherwise. These calls use VerifyListCommands rather than DemandLive.
using var connection=forms.SirketBaglantisiOlustur();await connection.OpenAsync(ct);var items=await new OrderLinkAuditStore(connection,forms.SirketNo,erpOptions.CommandTimeoutSeconds).Read(input,contexts,related,forms.AktifKullanici.Id,money,ct);foreach(var pair in contexts)OperationAuthorityScope.Demand(pair.Value,await Authorize(pair.Key,ct,"Oku",true));return new{items,money,codes=false};}internal async Task<object> Location(string kind,int id,OrderLocationInput input,IErpEditionLicense edition,CancellationToken ct){if(!edition.Professional())throw new CardRuleException("Harita özellikleri Professional sürüm gerektirir.",403);VerifyListCommands();var access=await Authorize(kind,ct,"Duzenle");using var connection=forms.SirketBaglantisiOlustur();await connection.OpenAsync(ct);var store=new OrderSaveStore(connection,await WriteContext(access,ct),erpOptions.CommandTimeoutSeconds,VerifyListCommands);return await store.Location(kind,id,input,ct,async()=>OperationAuthorityScope.Demand(access,await Authorize(kind,ct,"Duzenle")));}internal async Task<object> LinkedInvoices(string kind,int id,CancellationToken ct){VerifyListCommands();var access=await Authorize(kind,ct,"Duzenle");using var connection=forms.SirketBaglantisiOlustur();await connection.OpenAsync(ct);await using var transaction=(SqlTransaction) await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);var context=await WriteContext(access,ct);await new OrderSaveStore(connection,context,erpOptions.CommandTimeoutSeconds,VerifyListCommands).LoadGraph(transaction,kind,id,ct);var rows=await SqlRowReader.Read(connection,transaction,
@"SELECT DISTINCT TOP(101) h.BelgeId id,h.Turu,h.No FROM dbo.BelgeDetaylari b JOIN dbo.SiparisDetaylari d ON d.ID=b.SiparisId JOIN dbo.Belgeler h ON h.BelgeId=b.BelgeId AND h.Turu=b.Turu AND h.SirketKodu=b.SirketKodu WHERE d.SiparisId=@id AND d.SirketKodu=@company AND b.SirketKodu=@company AND b.Turu<10 ORDER BY h.BelgeId",
erpOptions.CommandTimeoutSeconds,ct,("@id",id),("@company",forms.SirketNo));if(rows.Count>100)throw new CardRuleException("Siparişin 100'den fazla bağlı faturası var; liste daraltılmadan kısmi sonuç gösterilmedi.",409);return new{items=rows};}internal async Task<object>Workflow(string kind,int id,string action,OrderWorkflowInput input,CancellationToken ct){VerifyListCommands();var access=await Authorize(kind,ct,input is null?"Oku":"Duzenle");var context=await WriteContext(access,ct);using var connection=forms.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return await new OrderSaveStore(connection,context,erpOptions.CommandTimeoutSeconds,VerifyListCommands).Workflow(kind,id,action,input,ct,async()=>OperationAuthorityScope.Demand(access,await Authorize(kind,ct,"Duzenle")));}}
