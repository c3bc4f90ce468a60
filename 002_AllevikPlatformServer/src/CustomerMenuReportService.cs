/*
 * Serves the customer-account menu: per-mode access checks, filter choices, customer lookups,
 * report snapshots and saved pivot layouts for the active user and company. Entry points check the
 * mode, stop early or refuse when Demo is on, and call Access before opening company connections.
 * Most report builders open a Serializable transaction on the company database, read cards and
 * movements, build rows in memory under row and cost limits, commit, and wrap the rows in
 * ReportDataSnapshot objects. Card and department scopes come back as SQL fragments plus
 * parameters on scratch commands, and those parameters are copied onto one SqlCommand whose
 * parameter set feeds the final query.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// The class has no mutable fields; everything comes from the injected services. Access loads menu
/// before reading its active user and company, so public entry points call Access before using
/// those members. The internal builders receive an already resolved CustomerAccess instead.
/// </summary>
internal sealed class CustomerMenuReportService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration configuration,
 CustomerGuideReportService guides,IWebHostEnvironment environment){
 /// <summary>
 /// Space-separated whitelist that LayoutFields splits on single spaces for dashboard pivot
 /// layouts; it includes every row key written by the open-debit branch of Portfolio, so names must
 /// be edited in both places together.
 /// </summary>
 private const string DashboardFields="CariKodu CariAdi Tutar Vade AcikTutar TckNo VergiNo VergiDaire Il Ilce Tel Fax Tarih VadeGunu CariHesapBakiyesi GenelOrtalamVade GenelOrtalamaVadeGun PlasiyerAdi PlasiyerKodu Kullanıcı BelgeNo Aciklama Turu GecErkenGun OrtalamaVade CariGrupKodu CariGrupAdi IslemAy VadeAy";
 /// <summary>
 /// Evaluated on every read: true when the ERP settings are not configured or Platform:ForceDemo is
 /// true, in which case entry points return empty placeholders or refuse.
 /// </summary>
 private bool Demo=>!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo");
 /// <summary>
 /// Maps the mode to a program through CustomerMenuReportRules.Programs, where an unknown mode
 /// throws ArgumentException, then loads the menu and asks identities for the customer codes and
 /// departments the user may see under that program.
 /// </summary>
 internal async Task<CustomerAccess> Access(string mode,CancellationToken ct){
 if(!CustomerMenuReportRules.Programs.TryGetValue(mode,out var program))throw new ArgumentException("Cari rapor modu geçersiz.");
 await menu.YukleAsync(ct);var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,program);
 // Access lists longer than 500 codes or departments are refused outright rather than expanded
 // into scope SQL.
 if(access.Codes.Count>500||access.Departments.Count>500)throw new ErpAccessDeniedException();
 await using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
 var rows=await CustomerGuideReportStore.MonetaryFlags(c,settings.CommandTimeoutSeconds,menu.AktifKullanici.Id,ct);
 // The monetary-flags query must return exactly one row for the user; a non-admin whose row has
 // hidden set to true is denied, so zero rows, duplicate rows or a hidden flag all end in
 // ErpAccessDeniedException.
 if(rows.Count!=1||(!menu.AktifKullanici.Admin&&rows[0]["hidden"] is true))throw new ErpAccessDeniedException();
 return access;
 }
 /// <summary>
 /// Returns the dropdown data for a report filter screen. In Demo it returns a stub with
 /// customers=true and empty choices before Access is called, so Demo needs no database.
 /// </summary>
 internal async Task<object> Options(string mode,CancellationToken ct){
 if(!CustomerMenuReportRules.Programs.ContainsKey(mode))throw new ArgumentException("Cari rapor modu geçersiz.");
 if(Demo)return new{customers=true,never=false,choices=new Dictionary<string,object?>(),departments=Array.Empty<object>()};
 // Access runs first, so an unknown mode or denied user fails before the company connection is
 // opened.
 var access=await Access(mode,ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
 await using var q=new SqlCommand();q.Parameters.AddWithValue("@company",menu.SirketNo);
 var today=DateOnly.FromDateTime(DateTime.Today);
 // A filter covering today to today with all-inclusive settings produces the card scope; only its
 // SQL text is interpolated below, while its parameters stay on q, so every choice query passes
 // CustomerMenuReportScope.Parameters(q).
 var scope=CustomerMenuReportScope.Cards(q,access,
  new(mode,today,today,"","","all","all",null,null,null,null,null,null,null,null,null,null,null,null,0,0,0,0,0,false,true,
  true,"date","","card",false,"all",null,null,false,null,"customers",false,0,0),"c");
 // Keys in choices are the names the client reads; later assignments overwrite earlier ones, as
 // salespeople does for the performance modes.
 var choices=new Dictionary<string,object?>();
 // Each tuple is (choice name, card column, lookup table, lookup key, label column). The query
 // lists lookup rows of the company whose key is used by at least one in-scope card, labelled code
 // · name. Table and column names come only from this fixed array; values travel as parameters.
 foreach(var(name,column,table,key,label)in new[]{("groups","GrupKodu","CariGruplari","GrupKodu","GrupKodu"),("subgroups","AltGrupKodu","CariAltGruplari","AltGrupKodu","AltGrupKodu"),
  ("salespeople","PlasiyerId","Plasiyer","PlasiyerId","Kodu"),("projects","ProjeId","ProjeKodlari","Id","Kodu")})
  choices[name]=await SqlRowReader.Read(c,null,$"SELECT DISTINCT p.[{key}] value,CONCAT(p.[{label}],N' · ',p.Adi) label FROM dbo.[{table}] p WHERE p.SirketKodu=@company AND EXISTS(SELECT 1 FROM dbo.Cariler c WHERE {scope} AND c.[{column}]=p.[{key}]) ORDER BY value",settings.CommandTimeoutSeconds,ct,CustomerMenuReportScope.Parameters(q));
 // Special codes 1 to 5 have no lookup table, so distinct non-empty values are read straight from
 // in-scope cards and each value is its own label.
 for(var i=1;i<=5;i++)choices["special"+i]=await SqlRowReader.Read(c,null,$"SELECT DISTINCT c.Ozelkod{i} value,c.Ozelkod{i} label FROM dbo.Cariler c WHERE {scope} AND c.Ozelkod{i} IS NOT NULL AND c.Ozelkod{i}<>N'' ORDER BY value",settings.CommandTimeoutSeconds,ct,CustomerMenuReportScope.Parameters(q));
 // Single throws unless exactly one card field has the key KullanimTuru; a null Options list
 // becomes an empty list.
 choices["usages"]=CustomerCardFields.All.Single(f=>f.Key=="KullanimTuru").Options??[];
 choices["sectors"]=CustomerSectorOptions.All;
 // Only these modes filter by movements, so only they need a department clause.
 if(mode is "balances" or "performance" or "salesperson-day"){
 // DepartmentScope writes its parameters into the separate depQ; passing null for unrestricted
 // users is used for the no-restriction case. Renaming @dept to @movdept in both the SQL text and
 // the parameter names keeps them apart from parameters already on q.
 using var depQ=new SqlCommand();var db=CustomerFinancialReader.DepartmentScope(depQ,access.Unrestricted?null:access.Departments).Replace("@dept","@movdept");
 foreach(SqlParameter p in depQ.Parameters)q.Parameters.AddWithValue(p.ParameterName.Replace("@dept","@movdept"),p.Value);
 // For performance and salesperson-day the salespeople list is widened: a salesperson appears when
 // assigned to an in-scope card or named on a movement of such a card within the movement
 // departments. No DISTINCT is needed because rows come from Plasiyer itself with EXISTS checks.
 if(mode is "performance" or "salesperson-day")choices["salespeople"]=await SqlRowReader.Read(c,null,$"SELECT p.PlasiyerId value,CONCAT(p.Kodu,N' · ',p.Adi) label FROM dbo.Plasiyer p WHERE p.SirketKodu=@company AND (EXISTS(SELECT 1 FROM dbo.Cariler c WHERE {scope} AND c.PlasiyerId=p.PlasiyerId) OR EXISTS(SELECT 1 FROM dbo.CariHareketleri h JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu WHERE {scope} AND h.PlasiyerId=p.PlasiyerId {db})) ORDER BY p.Kodu",settings.CommandTimeoutSeconds,ct,CustomerMenuReportScope.Parameters(q));
 if(mode=="balances"){
 // Currencies are not company-filtered and take no scope parameters.
 choices["currencies"]=await SqlRowReader.Read(c,null,"SELECT DovizTuru value,[MerkezBankasıKodu] label FROM dbo.Dovizturleri ORDER BY DovizTuru",settings.CommandTimeoutSeconds,ct);
 // Projects here are those referenced by in-scope movements, not by cards, so they can differ from
 // the projects choice built earlier.
 choices["movementProjects"]=await SqlRowReader.Read(c,null,$"SELECT p.Id value,CONCAT(p.Kodu,N' · ',p.Adi) label FROM dbo.ProjeKodlari p WHERE p.SirketKodu=@company AND EXISTS(SELECT 1 FROM dbo.CariHareketleri h JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu WHERE {scope} AND h.ProjeId=p.Id {db}) ORDER BY p.Kodu",settings.CommandTimeoutSeconds,ct,CustomerMenuReportScope.Parameters(q));
 }
 }
 // Departments live in the system database, so a second connection is opened while the company
 // connection is still open.
 await using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
 var departments=await CustomerGuideReportStore.Departments(system,settings.CommandTimeoutSeconds,menu.SirketNo,ct);
 // Restricted users see only departments whose code is in their access list; a null code becomes
 // an empty string before the comparison.
 if(!access.Unrestricted)departments=[.. departments.Where(r=>access.Departments.Contains(Convert.ToString(r["code"])??""))];
 // customers=false is the real-data counterpart of the Demo stub; never carries the result of
 // FiiliGercekBelgeYapisiAsync.
 return new{customers=false,never=await menu.FiiliGercekBelgeYapisiAsync(ct),choices,departments};
 }
 /// <summary>
 /// Customer lookup for the filter screen. Searches over 100 characters are rejected before the
 /// Demo check, Demo returns no items, and a null search becomes an empty string.
 /// </summary>
 internal async Task<object> Customers(string mode,string? search,CancellationToken ct){
 if((search?.Length??0)>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
 if(Demo)return new{items=Array.Empty<object>()};
 var access=await Access(mode,ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
 return new{items=await CustomerLookupReader.Read(c,menu.SirketNo,access,search??"",settings.CommandTimeoutSeconds,ct,
  false,false,false)};
 }
 /// <summary>
 /// Central dispatcher for on-screen reports. Validate runs first for every mode; the four
 /// guide-backed modes return before this method's Demo check and its Access call.
 /// </summary>
 internal async Task<object> Read(CustomerMenuReportFilter f,CancellationToken ct){
CustomerMenuReportRules.Validate(f);
if(f.Mode is "movements" or "detailed" or "reconciliation" or "babs")return await guides.MenuRead(f,ct);
// 409 signals that Demo cannot produce real financial data rather than a bad request.
if(Demo)throw new CardRuleException("Örnek ortamda gerçek mali rapor üretilmez.",409);
var access=await Access(f.Mode,ct);
if(f.Mode=="aging-summary")return await AgingSummary(f,access,ct);
 if(f.Mode=="aging-detail")return await AgingDetail(f,access,ct);
 // Portfolio returns a bare snapshot, so it is wrapped to match the shape of the other branches.
 if(f.Mode is "balances" or "valor" or "dashboard"){var p=await Portfolio(f,access,ct);return new{snapshot=p};}
if(f.Mode=="performance")return await Performance(f,access,ct);
// The batch grid table becomes the on-screen snapshot, and the resolved card ids are returned as
// outputs; the per-statement ERP snapshots are dropped here and used by Print.
if(f.Mode=="batch"){var(_,t,ids)=await Batch(f,access,ct);return new{snapshot=new ReportDataSnapshot("CariRapor",t.Name,"XtraReportCariExtre",[t]),outputs=ids};}
if(f.Mode is "analysis" or "project-customer" or "customer-project" or "salesperson-day")return await SourceQuery(f,access,ct);
// Any validated mode without a branch above is refused with 409 rather than producing a partial
// report.
throw new CardRuleException("Bu raporun kaynak karşılaştırması sürüyor; kısmi rapor üretilmedi.",409);
 }
 /// <summary>
 /// Maps mode and view to a layout key: dashboard allows views 0 to 5, for example ("dashboard",2)
 /// gives customer-menu-dashboard-2; the four source-query modes allow only view 0; everything else
 /// throws, which the layout methods use as validation.
 /// </summary>
 static string LayoutKey(string mode,int view)=>mode switch{
  "dashboard" when view is >=0 and <6=>$"customer-menu-dashboard-{view}",
  "analysis" or "project-customer" or "customer-project" or "salesperson-day" when view==0=>"customer-menu-"+mode,
  _=>throw new ArgumentException("Cari rapor dizayn görünümü geçersiz.")
 };
 /// <summary>
 /// Scope string user id:company id:key; SaveLayout and DeleteLayout refuse requests whose scope
 /// differs from this value.
 /// </summary>
 string LayoutScope(string key)=>$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{key}";
 /// <summary>
 /// A new store per call, bound to the given open connection, the active user and company, and the
 /// layout key.
 /// </summary>
 WebPivotLayoutStore LayoutStore(SqlConnection c,string key)=>new(c,settings.CommandTimeoutSeconds,
  menu.AktifKullanici.Id,menu.AktifSirket.Id,menu.AktifKullanici.DisplayName,key);
 /// <summary>
 /// Lists saved layouts. Demo returns an empty list with canSave false.
 /// </summary>
 internal async Task<object> Layouts(string mode,int view,CancellationToken ct){
  var key=LayoutKey(mode,view);
  if(Demo)return new{items=Array.Empty<object>(),canSave=false,scope=""};
  await Access(mode,ct);await using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
  var scope=LayoutScope(key);
  // SQL error 208 is invalid object name: when the shared layout table is missing, the list
  // degrades to empty with canSave false and a message instead of failing.
  try{return new{items=await LayoutStore(c,key).List(ct),canSave=true,scope};}
  catch(SqlException e)when(e.Number==208){return new{items=Array.Empty<object>(),canSave=false,scope,message="Düzenleri kaydetmek için SystemDb ortak pivot düzeni tablosu gereklidir."};}
 }
 /// <summary>
 /// Checks run in this order: key, Demo, Access, scope match, name and numbers, layout field names,
 /// and only then is the system connection opened for the save.
 /// </summary>
 internal async Task<object> SaveLayout(string mode,int view,PivotLayoutSave f,CancellationToken ct){
  var key=LayoutKey(mode,view);
  if(Demo)throw new ErpAccessDeniedException();
  await Access(mode,ct);
  if(f.Scope!=LayoutScope(key))throw new ErpAccessDeniedException();
  // Names must be 1 to 200 non-blank characters; zero Id and Revision pass here, whereas
  // DeleteLayout requires both to be positive.
  if(string.IsNullOrWhiteSpace(f.Name)||f.Name.Length>200||f.Id<0||f.Revision<0)throw new ArgumentException("Rapor düzeni adı veya sürümü geçersiz.");
  // Field names in the layout must belong to the set LayoutFields returns for this mode.
  PivotLayoutRules.Validate(f.Layout,LayoutFields(mode));
  await using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
  var saved=await LayoutStore(c,key).Save(f,ct);return new{id=saved.Id,revision=saved.Revision};
 }
 /// <summary>
 /// Deletes a saved layout with the same key, Demo, Access and scope gates as SaveLayout.
 /// </summary>
 internal async Task<object> DeleteLayout(string mode,int view,PivotLayoutDelete f,CancellationToken ct){
  var key=LayoutKey(mode,view);
  if(Demo)throw new ErpAccessDeniedException();
  await Access(mode,ct);
  if(f.Scope!=LayoutScope(key))throw new ErpAccessDeniedException();
  if(f.Id<=0||f.Revision<=0)throw new ArgumentException("Silinecek dizaynı seçin.");
  await using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
  await LayoutStore(c,key).Delete(f,ct);return new{deleted=true};
 }
 /// <summary>
 /// LayoutKey is called only for its validation; the dashboard is rejected even though it has a
 /// key, because its XML is not a pivot design. The parsed result is returned without being stored.
 /// </summary>
 internal async Task<object> ImportLayout(string mode,int view,PivotXmlImport f,CancellationToken ct){
  LayoutKey(mode,view);if(mode=="dashboard")throw new ArgumentException("ERP Dashboard XML düzeni bir pivot tasarımı değildir.");
  if(Demo)throw new ErpAccessDeniedException();
  await Access(mode,ct);
  return DynamicSalesService.ParseXml(f.Xml,LayoutFields(mode));
 }
 /// <summary>
 /// Dashboard fields come from the constant; other modes reread customer-menu-projections.json from
 /// the content root on each call. project-customer and customer-project share the projects list,
 /// and every other non-dashboard mode falls through to that same list.
 /// </summary>
 HashSet<string>LayoutFields(string mode){
  if(mode=="dashboard")return[..DashboardFields.Split(' ')];
  using var x=JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath,"Configuration","customer-menu-projections.json")));
  var a=x.RootElement.GetProperty("fields").GetProperty(mode=="analysis"?"analysis":mode=="salesperson-day"?"salespersonDay":"projects");
  return[..a.EnumerateArray().Select(x=>x.GetString()!)];
 }
 /// <summary>
 /// Collection performance: for each in-scope card, picks qualifying movements in the period and
 /// computes valor values for each against all of that card's movements. The monthly interest rate
 /// falls back to 0 when the company row has none.
 /// </summary>
 internal async Task<object> Performance(CustomerMenuReportFilter f,CustomerAccess access,CancellationToken ct){
 var interest=await Interest(0,ct);
// The system connection stays open for the whole calculation because the using block encloses it.
using(var sys=menu.SistemBaglantisiOlustur()){await sys.OpenAsync(ct);
// Department lookup keyed by code, case-insensitive; it both filters movements to known
// departments and supplies the Bolum name.
var deps=(await CustomerGuideReportStore.Departments(sys,settings.CommandTimeoutSeconds,menu.SirketNo,ct))
 .ToLookup(r=>CustomerGuideReportRules.Text(r,"code"),r=>CustomerGuideReportRules.Text(r,"name"),StringComparer.OrdinalIgnoreCase);
// A Serializable transaction keeps the card and movement reads consistent with each other; it is
// committed only after all rows are built.
await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);
// Salespeople are cleared for the store read so that no movements are dropped there; the
// salesperson filter is applied per movement below, while calculations still see the card's full
// movement list.
var(cards,movements)=await new CustomerPortfolioReportStore(c,tx,menu.SirketNo,settings.CommandTimeoutSeconds).Read(f with{Salespeople=null},access,null,false,ct);
var start=f.From.ToDateTime(TimeOnly.MinValue);var end=ReportPrintRules.End(f.To);var rows=new List<Dictionary<string,object?>>();long scanned=0;
foreach(var card in cards){
 // movements is indexed by CariId; Number returns a value that is cast to int for that key.
 var cardMoves=movements[(int)CustomerGuideReportRules.Number(card,"CariId")].ToArray();
 // A movement qualifies when its date lies in [start,end], its type is in
 // CustomerCollectionPerformanceRules.Types, its department exists in the lookup, and, if
 // salespeople were chosen, its salesperson is one of them.
 foreach(var m in cardMoves.Where(m=>m.Date>=start&&m.Date<=end&&CustomerCollectionPerformanceRules.Types.Contains(m.Type)&&deps.Contains(m.Department)&&(f.Salespeople==null||f.Salespeople.Length==0||f.Salespeople.Contains(m.SalespersonId)))){
  // scanned adds the card's whole movement count per qualifying movement, mirroring the work
  // Calculate does. A card with 10,000 movements reaches 50,000,000 after 5,000 qualifying rows
  // and throws on the 5,001st; rows are capped at 50,000 because the check runs before each add.
  ct.ThrowIfCancellationRequested();scanned+=cardMoves.Length;if(scanned>50000000||rows.Count==50000)throw new CardRuleException("Tahsilat performansı hesap sınırını aşıyor. Dönemi veya cari kapsamını daraltın; kısmi rapor üretilmedi.",409);
  // The first tuple element is unused; value fills ValorGun, note fills KapatanVade, and valor
  // fills ValorTutar.
  var (_,value,note,valor)=CustomerCollectionPerformanceRules.Calculate(m,cardMoves,interest);
  // DovizliTutar shows Total for currency codes 0 and 1 and the foreign amount otherwise; Bolum
  // takes the first name listed for the department code.
  rows.Add(new(){
   ["CariId"]=card.GetValueOrDefault("CariId"),["Kodu"]=card.GetValueOrDefault("Kodu"),["Adi"]=card.GetValueOrDefault("Adi"),["Il"]=card.GetValueOrDefault("Il"),["Ilce"]=card.GetValueOrDefault("Ilce"),["TckNo"]=card.GetValueOrDefault("TckNo"),["VergiNo"]=card.GetValueOrDefault("VergiNo"),["VergiDaire"]=card.GetValueOrDefault("VergiDaire"),
   ["Tarih"]=m.Date,["No"]=m.Number,["ID"]=m.Id,["DovizTuruYazi"]=m.CurrencyName,["TurAdi"]=m.TypeName,["PlasiyerKod"]=m.SalespersonCode,["PlasiyerAd"]=m.SalespersonName,
   ["DovizliTutar"]=m.Currency is 0 or 1?m.Total:m.Foreign,["Vade"]=m.Due,["KapatanVade"]=note,["ValorGun"]=value,["TutarTry"]=m.Total,["ValorTutar"]=valor,
   ["Aciklama"]=m.Description,["Alacak"]=m.Credit,["BolumKodu"]=m.Department,["Borc"]=m.Debit,["DovizKuru"]=m.Rate,["DovizTuru"]=m.Currency,
   ["KayitTarihi"]=m.BookedOn,["PlasiyerId"]=m.SalespersonId,["SirketKodu"]=menu.SirketNo,["Turu"]=m.Type,["Tutar"]=m.Total,["Bolum"]=deps[m.Department].FirstOrDefault(),["AcikTutar"]=m.Remaining,
   ["ProjeAdi"]=m.ProjectName,["ProjeKodu"]=m.ProjectCode,["CariGrupKodu"]=card.GetValueOrDefault("GrupKodu"),["CariGrupAdi"]=card.GetValueOrDefault("CariGrupAdi")
  });
 }}
// Sorting by date then movement ID must precede Cumulative, whose running totals depend on row
// order.
rows=[.. rows.OrderBy(r=>r["Tarih"]).ThenBy(r=>r["ID"])];
if(f.Cumulative)rows=CustomerCollectionPerformanceRules.Cumulative(rows);
await tx.CommitAsync(ct);
// Typed column schema as name:type pairs; names must match the dictionary keys built above.
var columns="CariId:int Tarih:dateTime No:string ID:int Kodu:string Adi:string Il:string Ilce:string TckNo:string VergiNo:string VergiDaire:string DovizTuruYazi:string TurAdi:string PlasiyerKod:string PlasiyerAd:string DovizliTutar:decimal Vade:dateTime KapatanVade:dateTime ValorGun:decimal TutarTry:decimal ValorTutar:decimal Aciklama:string Alacak:decimal BolumKodu:string Borc:decimal DovizKuru:decimal DovizTuru:int KayitTarihi:dateTime PlasiyerId:int SirketKodu:string Turu:int Tutar:decimal Bolum:string AcikTutar:decimal ProjeAdi:string ProjeKodu:string CariGrupKodu:string CariGrupAdi:string".Split(' ').Select(s=>{var x=s.Split(':');return new ReportDataColumn(x[0],x[1]);}).ToArray();
return new{snapshot=new ReportDataSnapshot("CariRapor","TahsilatPerformans","XtraReportBosSerbestRapor",[new("TahsilatPerformans",columns,rows)])};
}
 }
 /// <summary>
 /// Builds the balances, valor and dashboard snapshots. cutoff: balances end at the To date
 /// 23:59:59 plus 59 ms, dashboard ends on 31 December of the current year at 23:59:59, and valor
 /// passes null. dated applies only to balances, and interest is read only for valor.
 /// </summary>
 internal async Task<ReportDataSnapshot> Portfolio(CustomerMenuReportFilter f,CustomerAccess access,CancellationToken ct){
 var today=DateTime.Today;
 var cutoff=f.Mode=="balances"?f.To.ToDateTime(new TimeOnly(23,59,59)).AddMilliseconds(59):f.Mode=="dashboard"?new DateTime(today.Year,12,31,23,59,59):(DateTime?)null;
 var dated=f.Mode=="balances"&&await menu.FiiliGercekBelgeYapisiAsync(ct);
 var interest=f.Mode=="valor"?await Interest(0,ct):0m;await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);
 var(cards,movements)=await new CustomerPortfolioReportStore(c,tx,menu.SirketNo,settings.CommandTimeoutSeconds).Read(f,access,cutoff,dated,ct);
 var rows=new List<Dictionary<string,object?>>();
 foreach(var card in cards){
  object? V(string k)=>card.GetValueOrDefault(k);
  // Per card: debit and credit are sums over the card's movements and net = debit - credit, so
  // 1,000 debit against 400 credit gives net 600.
  var source=movements[(int)CustomerGuideReportRules.Number(card,"CariId")].ToArray();var debit=source.Sum(m=>m.Debit);var credit=source.Sum(m=>m.Credit);var net=debit-credit;
 if(f.Mode=="balances"){
 // These sum Foreign amounts of debit and credit movements in any currency, not only USD.
 var debitUsd=source.Where(m=>m.Debit>0).Sum(m=>m.Foreign);var creditUsd=source.Where(m=>m.Credit>0).Sum(m=>m.Foreign);
 // With no currency filter, or a filter that includes code 1, the state check uses the local net;
 // otherwise it uses the foreign difference. Cards failing BalanceState with tolerance 0.01 are
 // skipped.
 if(!CustomerPortfolioReportRules.BalanceState((f.Currencies==null||f.Currencies.Length==0||f.Currencies.Contains(1))?net:debitUsd-creditUsd,f.AccountState,.01m))continue;
 var(avg,term)=CustomerPortfolioReportRules.BalanceDue(source,net,today);
 // Currency codes 0 and 1 are treated as local currency for the TRY columns.
 var debitTry=source.Where(m=>m.Currency is 0 or 1).Sum(m=>m.Debit);var creditTry=source.Where(m=>m.Currency is 0 or 1).Sum(m=>m.Credit);
 // RutGunu is stored as a number and shown through DayName.
 var day=(int)CustomerGuideReportRules.Number(card,"RutGunu");
 rows.Add(new(){
  ["CariKodu"]=V("Kodu"),["CariAdi"]=V("Adi"),["Borc"]=debit,["Alacak"]=credit,["BorcBakiye"]=Math.Max(net,0),["AlacakBakiye"]=Math.Max(-net,0),["NetBakiye"]=net,
  ["Adres"]=V("Adres"),["OzelKod"]=V("Ozelkod1"),["Ilce"]=V("Ilce"),["Il"]=V("Il"),["OrtalamaVade"]=avg,["OrtalamaVadeGun"]=(double)term,
  ["BorcUsd"]=source.Where(m=>m.Currency==2&&m.Debit>0).Sum(m=>m.Foreign),["AlacakUsd"]=source.Where(m=>m.Currency==2&&m.Credit>0).Sum(m=>m.Foreign),["BakiyeUsd"]=source.Where(m=>m.Currency==2&&m.Debit>0).Sum(m=>m.Foreign)-source.Where(m=>m.Currency==2&&m.Credit>0).Sum(m=>m.Foreign),
  ["BorcEur"]=source.Where(m=>m.Currency==3&&m.Debit>0).Sum(m=>m.Foreign),["AlacakEur"]=source.Where(m=>m.Currency==3&&m.Credit>0).Sum(m=>m.Foreign),["BakiyeEur"]=source.Where(m=>m.Currency==3&&m.Debit>0).Sum(m=>m.Foreign)-source.Where(m=>m.Currency==3&&m.Credit>0).Sum(m=>m.Foreign),
  ["DovizliBorc"]=debitUsd,["DovizliAlacak"]=creditUsd,["DovizliBakiye"]=debitUsd-creditUsd,["DovizTuru"]=V("DovizAdi")??"TRY",
  ["BorcTRY"]=debitTry,["AlacakTRY"]=creditTry,["BakiyeTRY"]=debitTry-creditTry,
  ["Ulke"]=V("RaporUlkeAdi")??V("Ulke"),["VergiNo"]=V("VergiNo"),["TckNo"]=V("TckNo"),["VergiDairesi"]=V("VergiDaire"),
  ["OzelKod2"]=V("Ozelkod2"),["OzelKod3"]=V("Ozelkod3"),["GrupKodu"]=V("GrupKodu"),["AltGrupKodu"]=V("AltGrupKodu"),["OzelKod4"]=V("Ozelkod4"),["OzelKod5"]=V("Ozelkod5"),
  ["RutGunu"]=CustomerPortfolioReportRules.DayName(day),["CariId"]=CustomerGuideReportRules.Text(card,"CariId"),
  ["PlasiyerKodu"]=V("TemsilciKodu"),["PlasiyerAdi"]=V("TemsilciAdi"),["CariGrupKodu"]=V("GrupKodu"),["CariGrupAdi"]=V("CariGrupAdi")});
 }else if(f.Mode=="valor"){
 // Valor skips by account state: debit needs net above 0.01, credit needs net below -0.01, nonzero
 // needs |net| of at least 0.01; net 0.005 is dropped under debit and nonzero. Other states keep
 // every card.
 if(f.AccountState=="debit"&&net<=.01m||f.AccountState=="credit"&&net>=-.01m||f.AccountState=="nonzero"&&Math.Abs(net)<.01m)continue;
 // Sort "due" is passed as a flag to Valor together with the monthly interest rate.
 var(avg,term,value)=CustomerPortfolioReportRules.Valor(source,net,today,f.Sort=="due",interest);
 // DovizliBakiye uses the foreign debit-minus-credit sum when the card currency code is above 1,
 // else net; BakiyeTry covers currency codes below 2. ValorCard then adds card fields to the last
 // row, and ValorCardColumns declares them.
 rows.Add(new(){["CariId"]=V("CariId"),["CariKodu"]=V("Kodu"),["CariAdi"]=V("Adi"),["Bakiye"]=net,["ToplamBorc"]=debit,["ToplamAlacak"]=credit,
  ["DovizliBakiye"]=CustomerGuideReportRules.Number(card,"DovizTuru")>1?source.Sum(m=>(m.Debit>0?m.Foreign:0)-(m.Credit>0?m.Foreign:0)):net,["DovizTuru"]=V("DovizAdi"),
  ["BakiyeUsd"]=source.Where(m=>m.Currency==2).Sum(m=>m.Credit>0?-m.Foreign:m.Foreign),["BakiyeEur"]=source.Where(m=>m.Currency==3).Sum(m=>m.Credit>0?-m.Foreign:m.Foreign),["BakiyeTry"]=source.Where(m=>m.Currency<2).Sum(m=>m.Debit-m.Credit),
  ["OrtalamaVade"]=avg,["OrtalamaVadeGun"]=term,["ValorTutar"]=value,["CariGrupKodu"]=V("GrupKodu"),["CariGrupAdi"]=V("CariGrupAdi"),
  ["TemsilciKodu"]=V("TemsilciKodu"),["TemsilciAdi"]=V("TemsilciAdi"),["Il"]=V("Il"),["Ilce"]=V("Ilce")
 });CustomerPortfolioReportRules.ValorCard(rows[^1],card);}
 else if(net>0){
  // Remaining mode, dashboard: only cards with positive net produce rows. Allocate returns
  // (movement, remaining) pairs for net, and open sums the remaining amounts.
  var due=CustomerPortfolioReportRules.Allocate(source,net,false);var open=due.Sum(x=>x.Item2);
  // Average days from today to due (or to the document date when there is no due date), weighted
  // by remaining: 100 due in 10 days and 300 due 20 days ago give (1000 - 6000) / 400 = -12.5, so
  // avg is today minus 12.5 days. open of 0 gives 0.
  var line=open==0?0:due.Sum(x=>x.Item2*(decimal)((x.Item1.Due??x.Item1.Date)-today).TotalDays)/open;var avg=today.AddDays((double)line);
  // One row per allocated movement. Salesperson comes from the movement when SalespersonSource is
  // movement, else from the card. VadeGunu is due minus document date; GecErkenGun is due minus
  // today, negative when overdue. GenelOrtalamVade is a tr-TR short date string.
  foreach(var(m,remaining)in due){var vade=m.Due??m.Date;var people=f.SalespersonSource=="movement";rows.Add(new(){
   ["CariKodu"]=V("Kodu"),["CariAdi"]=V("Adi"),["Tutar"]=m.Debit,["Vade"]=vade,["AcikTutar"]=remaining,["TckNo"]=V("TckNo"),["VergiNo"]=V("VergiNo"),["VergiDaire"]=V("VergiDaire"),
  ["Il"]=V("Il"),["Ilce"]=V("Ilce"),["Tel"]=V("Tel1"),["Fax"]=V("Fax"),["Tarih"]=m.Date,["VadeGunu"]=(decimal)(vade-m.Date).TotalDays,["CariHesapBakiyesi"]=net,
  ["GenelOrtalamVade"]=avg.ToString("d",System.Globalization.CultureInfo.GetCultureInfo("tr-TR")),["GenelOrtalamaVadeGun"]=line,["PlasiyerAdi"]=people?m.SalespersonName:V("TemsilciAdi"),["PlasiyerKodu"]=people?m.SalespersonCode:V("TemsilciKodu"),["Kullanıcı"]=menu.AktifKullanici.DisplayName,
  ["BelgeNo"]=m.Number,["Aciklama"]=m.Description,["Turu"]=CustomerAgingDetailRules.TypeName(m.Type),["GecErkenGun"]=(decimal)(vade-today).TotalDays,["OrtalamaVade"]=avg,["CariGrupKodu"]=V("GrupKodu"),["CariGrupAdi"]=V("CariGrupAdi")});}
 }
 // Checked after each card so oversized reports fail early; throwing leaves the transaction
 // uncommitted and returns nothing partial.
 if(rows.Count>50000)throw new CardRuleException("Rapor 50.000 satır sınırını aşıyor; kısmi rapor üretilmedi.",409);
  }
  await tx.CommitAsync(ct);
 // Balances use the schema ReportDataCatalog holds for DataSetFinans rather than an inline column
 // list.
 if(f.Mode=="balances"){var t=new ReportDataCatalog(environment).Table("DataSetFinans","CariBorcAlacakToplami",rows);
   return new ReportDataSnapshot("DataSetFinans",t.Name,"XtraReportCariHesapBorcAlacakToplamlari",[t]);}
// Inline schemas for valor and the dashboard, whose table is named YaslandirmaAnalizi; names must
// match the row keys built above.
var name=f.Mode=="valor"?"CariValor":"YaslandirmaAnalizi";var cols=(f.Mode=="valor"?"CariId:int CariKodu:string CariAdi:string Bakiye:decimal ToplamBorc:decimal ToplamAlacak:decimal DovizliBakiye:decimal DovizTuru:string BakiyeUsd:decimal BakiyeEur:decimal BakiyeTry:decimal OrtalamaVade:dateTime OrtalamaVadeGun:int ValorTutar:decimal CariGrupKodu:string CariGrupAdi:string TemsilciKodu:string TemsilciAdi:string Il:string Ilce:string":"CariKodu:string CariAdi:string Tutar:decimal Vade:dateTime AcikTutar:decimal TckNo:string VergiNo:string VergiDaire:string Il:string Ilce:string Tel:string Fax:string Tarih:dateTime VadeGunu:decimal CariHesapBakiyesi:decimal GenelOrtalamVade:string GenelOrtalamaVadeGun:decimal PlasiyerAdi:string PlasiyerKodu:string Kullanıcı:string BelgeNo:string Aciklama:string Turu:string GecErkenGun:decimal OrtalamaVade:dateTime CariGrupKodu:string CariGrupAdi:string").Split(' ').Select(s=>{var p=s.Split(':');return new ReportDataColumn(p[0],p[1]);}).ToArray();
 // Valor appends the card columns matching ValorCard.
 if(f.Mode=="valor")cols=[.. cols, .. CustomerPortfolioReportRules.ValorCardColumns];return new ReportDataSnapshot("CariRapor",name,"XtraReportBosSerbestRapor",[new(name,cols,rows)]);
 }
 /// <summary>
 /// Runs configured SQL for analysis, salesperson-day and the two project modes. The projection
 /// text comes from customer-menu-projections.json and is placed after CTEs named like the base
 /// tables, so its unqualified table names read company- and scope-filtered rows.
 /// </summary>
 internal async Task<CustomerMenuQueryResult> SourceQuery(CustomerMenuReportFilter f,CustomerAccess access,CancellationToken ct){
 using var table=JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath,"Configuration","customer-menu-projections.json")));
var projection=table.RootElement.GetProperty(f.Mode=="analysis"?"analysis":f.Mode=="salesperson-day"?"salespersonDay":"projects").GetString()!;
 await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(IsolationLevel.Serializable);
 await using var q=new SqlCommand();
 q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@from",f.From.ToDateTime(TimeOnly.MinValue));
 // Analysis ends through ReportPrintRules.End; the other modes end at 23:59:59 on the To date.
 q.Parameters.AddWithValue("@end",f.Mode=="analysis"?ReportPrintRules.End(f.To):f.To.ToDateTime(new TimeOnly(23,59,59)));
 // @days is the day difference: From 1 March to 31 March gives 30.
 q.Parameters.AddWithValue("@days",f.To.DayNumber-f.From.DayNumber);q.Parameters.AddWithValue("@byMovement",f.SalespersonSource=="movement");
 // For salesperson-day by movement, the card scope ignores salespeople, which are filtered on
 // movements below instead.
 var scope=CustomerMenuReportScope.Cards(q,access,f.Mode=="salesperson-day"&&f.SalespersonSource=="movement"?f with{Salespeople=null}:f,"c");
 // A restricted user requesting any department outside their access is refused before any query
 // runs.
 if(f.Departments!=null&&f.Departments.Length>0&&!access.Unrestricted&&f.Departments.Any(d=>!access.Departments.Contains(d)))throw new ErpAccessDeniedException();
 // Department list: unrestricted users get the requested departments or null for all; restricted
 // users get the requested ones or all they may access. Names are renamed to @movementDept when
 // copied onto q.
 await using var dq=new SqlCommand();var dept=CustomerFinancialReader.DepartmentScope(dq,access.Unrestricted?((f.Departments?.Length??0)>0?f.Departments:null):(f.Departments?.Length??0)>0?f.Departments:access.Departments.ToArray())
  .Replace("@dept","@movementDept");foreach(SqlParameter x in dq.Parameters)q.Parameters.AddWithValue(x.ParameterName.Replace("@dept","@movementDept"),x.Value);
 // normal excludes hidden documents, including null flags; hidden keeps only flagged ones; any
 // other value adds no clause.
 var movementVisibility=f.Visibility switch{"normal"=>" AND (h.GizliBelge=0 OR h.GizliBelge IS NULL)","hidden"=>" AND h.GizliBelge=1",_=>""};
 // Chosen salespeople are passed as one XML list parameter and matched against movement
 // salesperson ids.
 var movementPerson="";if(f.Mode=="salesperson-day"&&f.SalespersonSource=="movement"&&f.Salespeople!=null&&f.Salespeople.Length>0){q.Parameters.AddWithValue("@people",SqlXmlList.Serialize(f.Salespeople));movementPerson=" AND h.PlasiyerId IN(SELECT CONVERT(int,value) FROM "+SqlXmlList.Rows("@people")+")";}
 // The EXISTS clause is appended to the end of the projection text, so it joins whatever condition
 // the projection ends with.
 if(f.Mode=="analysis"&&f.HideUnmoved)projection+=" AND EXISTS(SELECT 1 FROM CariHareketleri h WHERE h.CariId=Cariler.CariId AND h.Tarih>=@from AND h.Tarih<=@end)";
// The salesperson clause is inserted by text replacement before the exact fragment AND
// CariHareketleri.GirisCikisKodu <> 0; a projection without that fragment is left unchanged.
if(f.Mode=="salesperson-day"&&movementPerson!="")projection=projection.Replace("AND CariHareketleri.GirisCikisKodu <> 0",movementPerson.Replace("h.PlasiyerId","CariHareketleri.PlasiyerId")+" AND CariHareketleri.GirisCikisKodu <> 0");
// Material visibility with alias m applies only to the BelgeDetaylari CTE; its parameters are
// copied with their SqlDbType kept.
await using var dq2=new SqlCommand();var visibility=MaterialService.Scope(dq2,access,"m");
foreach(SqlParameter x in dq2.Parameters)q.Parameters.Add(x.ParameterName,x.SqlDbType).Value=x.Value;
 // Each CTE shadows a dbo table: movements, material slips and document details also get the
 // department clause, and movements and material slips also get the visibility clause. The leading
 // semicolon keeps WITH valid after any preceding statement.
 var sql=$"""
;WITH Cariler AS(SELECT c.* FROM dbo.Cariler c WHERE {scope}),
CariHareketleri AS(SELECT h.* FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company {dept} {movementVisibility} AND EXISTS(SELECT 1 FROM Cariler c WHERE c.CariId=h.CariId)),
Plasiyer AS(SELECT * FROM dbo.Plasiyer WHERE SirketKodu=@company),
CariGruplari AS(SELECT * FROM dbo.CariGruplari WHERE SirketKodu=@company),
CariAltGruplari AS(SELECT * FROM dbo.CariAltGruplari WHERE SirketKodu=@company),
ProjeKodlari AS(SELECT * FROM dbo.ProjeKodlari WHERE SirketKodu=@company),
Cekler AS(SELECT * FROM dbo.Cekler WHERE SirketKodu=@company),
Senetler AS(SELECT * FROM dbo.Senetler WHERE SirketKodu=@company),
MalzemeFisleri AS(SELECT h.* FROM dbo.MalzemeFisleri h WHERE h.SirketKodu=@company {dept} {movementVisibility}),
BelgeDetaylari AS(SELECT h.* FROM dbo.BelgeDetaylari h JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu WHERE h.SirketKodu=@company {dept} AND {visibility})
{projection}
""";
 // Read inside the transaction with the merged parameters of q; the table is named after the mode.
 var data=await SqlReportTableReader.Read(c,tx,f.Mode,sql,settings.CommandTimeoutSeconds,ct,CustomerMenuReportScope.Parameters(q));
 await tx.CommitAsync(ct);
 // salesperson-day output is renamed Table1 under data set NewDataSet; other modes keep their
 // names under CariRapor.
 if(f.Mode=="salesperson-day")data=data with{Name="Table1"};
 var snapshot=new ReportDataSnapshot(f.Mode=="salesperson-day"?"NewDataSet":"CariRapor",data.Name,"XtraReportBosSerbestRapor",[data]);
 // Default pivot groups and value fields per mode; analysis and any unlisted mode use the sales
 // and collections layout.
 return new CustomerMenuQueryResult(snapshot,f.Mode switch{
  "project-customer"=>(object)new{groups=new[]{"ProjeAdi","CariKodu","CariAdi"},values=new[]{"Borc","Alacak","Bakiye"}},
  "customer-project"=>new{groups=new[]{"CariKodu","CariAdi","ProjeAdi"},values=new[]{"Borc","Alacak","Bakiye"}},
  "salesperson-day"=>new{groups=new[]{"IslemTarihi","CariAdi","IslemAdi","EvrakNo","SonBakiye","BelgeAciklamasi"},values=new[]{"Borc","Alacak"}},
  _=>new{groups=new[]{"Kodu","Adi"},values=new[]{"Satis","Iade","NetSatis","HizmetAlim","Nakit Tahsilat","Kredi Kartı","Gelen Havale/Eft","CekGirisi","SenetGirisi","ToplamTahsilat"}}
 });
 }
 /// <summary>
 /// Batch account statements: resolves up to 100 in-scope cards, builds one statement per card or
 /// one combined statement, and returns the ERP snapshots, a flat grid of all statement lines
 /// tagged with card fields, and the card ids.
 /// </summary>
 internal async Task<(ReportDataSnapshot[] erp,ReportDataTable table,int[] cardIds)> Batch(CustomerMenuReportFilter f,CustomerAccess access,CancellationToken ct){
 var actual=await menu.FiiliGercekBelgeYapisiAsync(ct);var blocked=false;await using(var system=menu.SistemBaglantisiOlustur()){await system.OpenAsync(ct);
 var cfg=await SqlRowReader.Read(system,null,"SELECT AlisFaturaUyusmazlikAktif FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id));
 // Single throws unless exactly one company row exists; blocked is true only when
 // AlisFaturaUyusmazlikAktif is true.
 blocked=cfg.Single()["AlisFaturaUyusmazlikAktif"] is true;}
 await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);
 await using var q=new SqlCommand();q.Parameters.AddWithValue("@company",menu.SirketNo);var scope=CustomerMenuReportScope.Cards(q,access,f,"c");
 // TOP(101) is enough to detect more than 100 cards without reading them all; ordering by code
 // then id makes the default order stable.
 var rows=await SqlRowReader.Read(c,tx,$"SELECT TOP(101) c.CariId,c.Kodu,c.Adi,c.Adres,c.Il,c.Ilce,c.VergiNo Vno,c.VergiDaire Vdaire,\r\n COALESCE(d.MerkezBankasıKodu,N'TRY') CariDovizTuru,COALESCE(p.Adi,N'Tanımsız') SorumluSaticiTemsilciPlasiyer,\r\n COALESCE(c.GrupKodu,N'') CariGrupKodu,COALESCE(g.Adi,N'') CariGrupAdi\r\nFROM dbo.Cariler c LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=c.DovizTuru\r\nLEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=c.SirketKodu\r\nLEFT JOIN dbo.CariGruplari g ON g.GrupKodu=c.GrupKodu AND g.SirketKodu=c.SirketKodu\r\nWHERE {scope} ORDER BY c.Kodu,c.CariId",settings.CommandTimeoutSeconds,ct,
 CustomerMenuReportScope.Parameters(q));
 if(rows.Count>100)throw new CardRuleException("Toplu ekstre en çok 100 cari içerir; kısmi ekstre üretilmedi.",409);
 // When specific customers are requested, every distinct requested id must be in scope; any
 // missing card denies the whole batch.
 if(f.Selection=="customers"&&f.CustomerIds.Distinct().Count()!=rows.Count)throw new ErpAccessDeniedException();
 // Request order is restored with IndexOf on CustomerIds.
 if(f.Selection=="customers")rows=[.. rows.OrderBy(r=>Array.IndexOf(f.CustomerIds,Convert.ToInt32(r["CariId"]))) ];
 if(rows.Count==0)throw new CardRuleException("Seçilen kapsamda yetkili cari bulunamadı.",404);
 var cardIds=rows.Select(r=>Convert.ToInt32(r["CariId"])).ToArray();
 // Salesperson selections always produce one statement per card.
 var combine=f.Combine&&f.Selection!="salesperson";
 // A single output customer is allowed only without combining and only for a card already in
 // scope.
 if(f.OutputCustomerId>0){
  if(combine||!cardIds.Contains(f.OutputCustomerId))throw new ErpAccessDeniedException();
  rows=[.. rows.Where(r=>Convert.ToInt32(r["CariId"])==f.OutputCustomerId)];
 }
 // Either one group holding every card or one group per card.
 Dictionary<string,object?>[][] groups=combine?[rows.ToArray()]:rows.Select(r=>new[]{r}).ToArray();
 var model=ReportDataCatalog.Mode(2,CustomerStatementMode.Pdf);var catalog=new ReportDataCatalog(environment);
 var result=new List<ReportDataSnapshot>();var grid=new List<Dictionary<string,object?>>();
 // readTotal counts movements across all cards and groups and is capped at 250,000.
 var cutoff=ReportPrintRules.End(f.To);var readTotal=0;
 foreach(var group in groups){
  var movements=new List<CustomerStatementMovement>();var fields=new Dictionary<int,Dictionary<string,object?>>();var owners=new Dictionary<int,Dictionary<string,object?>>();
  foreach(var card in group){
   var id=Convert.ToInt32(card["CariId"]);var filter=new CustomerStatementFilter(id,f.From,f.To,f.Visibility,f.Departments);
   // Movements are read inside the same transaction, limited to the user's departments unless
   // unrestricted.
   var read=await SqlCustomerStatementReader.Read(c,menu.SirketNo,filter,access.Unrestricted?null:access.Departments,actual,settings.CommandTimeoutSeconds,ct,true,tx);
   readTotal+=read.Count;if(readTotal>250000)throw new CardRuleException("Toplu ekstre kaynak hareket sınırını aşıyor; kısmi ekstre üretilmedi.",409);
   // owners maps each movement id to its card for the grid columns; Dictionary.Add throws on a
   // repeated id.
   movements.AddRange(read);foreach(var m in read)owners.Add(m.Id,card);
   // Extra report fields are read only for movements dated from the From date through the cutoff.
   var extra=await SqlCustomerStatementReportReader.Read(c,menu.SirketNo,id,read.Where(m=>m.Date>=f.From.ToDateTime(TimeOnly.MinValue)&&m.Date<=cutoff).Select(m=>m.Id).ToArray(),blocked,settings.CommandTimeoutSeconds,ct,tx);
   foreach(var pair in extra)fields.Add(pair.Key,pair.Value);
  }
  // A combined group is calculated with the first card's filter over all group movements up to the
  // cutoff.
  var p=group[0];var cardFilter=new CustomerStatementFilter(Convert.ToInt32(p["CariId"]),f.From,f.To,f.Visibility,f.Departments);
  var stmt=CustomerStatementRules.Calculate(cardFilter,movements.Where(m=>m.Date<=cutoff));
  var details=CustomerStatementReportRules.Details(stmt,fields);
  // The heading copies the first card without CariId; combined groups list every card name in Adi.
  var heading=new Dictionary<string,object?>(p);heading.Remove("CariId");
  if(group.Length>1)heading["Adi"]="Toplu Cari Extre ("+string.Join(", ",group.Select(r=>r["Adi"]))+")";
  // Devir and Bakiye come from the statement; BakiyeSonuc and DovizBakiye sum every movement read
  // for the group.
  heading["BaslangicTarihi"]=f.From.ToDateTime(TimeOnly.MinValue);heading["BitisTarihi"]=cutoff;heading["Devir"]=stmt.Opening;heading["Bakiye"]=stmt.Closing;heading["BakiyeSonuc"]=movements.Sum(m=>m.Debit-m.Credit);heading["DovizBakiye"]=movements.Sum(m=>m.CurrencyDebit-m.CurrencyCredit);
  var table=catalog.Table(model.DataSet,model.Member,details);
  result.Add(new ReportDataSnapshot(model.DataSet,model.Member,model.ReportClass,[catalog.Table(model.DataSet,"DataTableCariHesapExtresiBaslik",[heading]),table]));
  // details[i] pairs with stmt.Items[i]; a row with no owner gets the group's first card, with a
  // null CariId in combined groups.
  for(var i=0;i<details.Count;i++){
   var row=new Dictionary<string,object?>(details[i]);var owner=owners.GetValueOrDefault(stmt.Items[i].Id);
   row["CariId"]=owner?.GetValueOrDefault("CariId")??(combine?null:p["CariId"]);
   row["CariKodu"]=owner?.GetValueOrDefault("Kodu")??p["Kodu"];row["CariAdi"]=owner?.GetValueOrDefault("Adi")??heading["Adi"];
   grid.Add(row);
  }
  // The grid limit is checked after each group.
  if(grid.Count>50000)throw new CardRuleException("Toplu ekstre 50.000 satır sınırını aşıyor; kısmi ekstre üretilmedi.",409);
 }
 await tx.CommitAsync(ct);var erp=result.ToArray();var name="CariTopluExtre";
 var columns=new List<ReportDataColumn>{new("CariId","int"),new("CariKodu","string"),new("CariAdi","string")};
 // result[0] exists because an empty selection already threw; its second table supplies the detail
 // columns.
 columns.AddRange(result[0].Tables[1].Columns);
 return(erp,new ReportDataTable(name,columns,grid),cardIds);
 }
 /// <summary>
 /// Printing handles balances, salesperson-day and batch locally and sends every other mode to
 /// guides; batch printing needs exactly one statement, meaning a single card or a combined group.
 /// </summary>
 internal async Task<ReportDataSnapshot> Print(CustomerMenuReportFilter f,CancellationToken ct){
 CustomerMenuReportRules.Validate(f);if(Demo)throw new CardRuleException("Örnek ortamda gerçek mali rapor üretilmez.",409);
 var access=await Access(f.Mode,ct);
 if(f.Mode=="balances")return await Portfolio(f,access,ct);
 if(f.Mode=="salesperson-day")return(await SourceQuery(f,access,ct)).Snapshot;
 if(f.Mode=="batch"){var(erp,_,_)=await Batch(f,access,ct);if(erp.Length!=1)throw new ArgumentException("Ayrı ekstreden yazdırılacak cari hesabı seçin.");return erp[0];}
 return(await guides.MenuRead(f,ct)).Snapshot;
 }
 /// <summary>
 /// Reads the company's monthly valor interest rate from the system database; no row or several
 /// rows deny, and a null value uses the fallback (0 for most callers, 5 for AgingDetail).
 /// </summary>
 async Task<decimal>Interest(decimal fallback,CancellationToken ct){await using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
 var data=await SqlRowReader.Read(c,null,"SELECT AylikValorFaizOrani FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id));
 if(data.Count!=1)throw new ErpAccessDeniedException();return Convert.ToDecimal(data[0]["AylikValorFaizOrani"]??fallback);}
 /// <summary>
 /// Aging summary: one row per active in-scope card with aggregates computed in SQL, then projected
 /// by CustomerAgingSummaryRules with the interest rate.
 /// </summary>
 internal async Task<object> AgingSummary(CustomerMenuReportFilter f,CustomerAccess access,CancellationToken ct){
 await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);var interest=await Interest(0,ct);
 await using var q=new SqlCommand();
 // @base is noon of the To date and @midnight its start; overdue debit compares due dates with
 // @base, while overdue average due compares with @midnight.
 q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@base",f.To.ToDateTime(new TimeOnly(12,0)));q.Parameters.AddWithValue("@midnight",f.To.ToDateTime(TimeOnly.MinValue));
 var scope=CustomerMenuReportScope.Cards(q,access,f,"c");await using var dq=new SqlCommand();
 var dept=CustomerFinancialReader.DepartmentScope(dq,access.Unrestricted?(f.Departments?.Length>0?f.Departments:null):(f.Departments?.Length>0?f.Departments:access.Departments)).Replace("@dept","@movementDept");
 foreach(SqlParameter p in dq.Parameters)q.Parameters.AddWithValue(p.ParameterName.Replace("@dept","@movementDept"),p.Value);
 // Denial for requested departments outside access comes after the fragment is built but before
 // the query runs.
 if(f.Departments!=null&&f.Departments.Length>0&&!access.Unrestricted&&f.Departments.Any(d=>!access.Departments.Contains(d)))throw new ErpAccessDeniedException();
 // OUTER APPLY aggregates each card's movements with GirisCikisKodu<>0: balance, open debit, open
 // credit, overdue debit, and open-amount-weighted day offsets from @base. For 100 due 10 days
 // after base and 300 due 20 days before, the weighted offset is (1000 - 6000) / 400. NULLIF turns
 // a zero denominator into NULL.
 var data=await SqlRowReader.Read(c,tx,$"""
SELECT TOP(10001) c.CariId,c.Kodu,c.Adi,c.GrupKodu,g.Adi GrupAdi,p.Kodu TemsilciKodu,p.Adi TemsilciAdi,j.Kodu ProjeKodu,j.Adi ProjeAdi,
 a.Bakiye,a.AcikBorc,a.AcikAlacak,a.GecikmisBorc,a.OrtalamaVade,a.GecikmisBorcVadesi,a.OrtIslemTarihi
FROM dbo.Cariler c
LEFT JOIN dbo.CariGruplari g ON g.GrupKodu=c.GrupKodu AND g.SirketKodu=c.SirketKodu
LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=c.PlasiyerId AND p.SirketKodu=c.SirketKodu
LEFT JOIN dbo.ProjeKodlari j ON j.Id=c.ProjeId AND j.SirketKodu=c.SirketKodu
OUTER APPLY(SELECT SUM(h.Borc-h.Alacak) Bakiye,
 SUM(CASE WHEN h.Borc>0 AND h.AcikTutar>0 THEN h.AcikTutar END) AcikBorc,
 SUM(CASE WHEN h.Alacak>0 THEN h.AcikTutar END) AcikAlacak,
 SUM(CASE WHEN h.Borc>0 AND h.Vade<@base THEN h.AcikTutar END) GecikmisBorc,
 SUM(CASE WHEN h.Borc>0 AND h.AcikTutar>0 THEN h.AcikTutar*DATEDIFF(day,@base,h.Vade) END)/NULLIF(SUM(CASE WHEN h.Borc>0 AND h.AcikTutar>0 THEN h.AcikTutar END),0) OrtalamaVade,
 SUM(CASE WHEN h.Borc>0 AND h.AcikTutar>0 AND h.Vade<@midnight THEN h.AcikTutar*DATEDIFF(day,@base,h.Vade) END)/NULLIF(SUM(CASE WHEN h.Borc>0 AND h.AcikTutar>0 AND h.Vade<@midnight THEN h.AcikTutar END),0) GecikmisBorcVadesi,
 SUM(CASE WHEN h.Borc>0 AND h.AcikTutar>0 THEN h.AcikTutar*DATEDIFF(day,@base,h.Tarih) END)/NULLIF(SUM(CASE WHEN h.Borc>0 AND h.AcikTutar>0 THEN h.AcikTutar END),0) OrtIslemTarihi
 FROM dbo.CariHareketleri h WHERE h.CariId=c.CariId AND h.SirketKodu=c.SirketKodu AND h.GirisCikisKodu<>0 {dept}) a
WHERE {scope} AND c.Aktif=1 ORDER BY c.Kodu,c.CariId
""",settings.CommandTimeoutSeconds,ct,CustomerMenuReportScope.Parameters(q));
 // TOP(10001) lets a result over 10,000 cards be detected and refused.
 if(data.Count>10000)throw new CardRuleException("Özet rapor 10.000 cari sınırını aşıyor; kısmi rapor üretilmedi.",409);
 var table=CustomerAgingSummaryRules.Project(f,data,interest);await tx.CommitAsync(ct);
 return new{snapshot=new ReportDataSnapshot("CariRapor",table.Name,"XtraReportBosSerbestRapor",[table]),interest};
 }
 /// <summary>
 /// Aging detail for one customer, or a tax-id group when GroupCustomerId is set, with an interest
 /// fallback of 5.
 /// </summary>
 internal async Task<object> AgingDetail(CustomerMenuReportFilter f,CustomerAccess access,CancellationToken ct){
 var interest=await Interest(5,ct);await using var c=menu.SirketBaglantisiOlustur();
 await c.OpenAsync(ct);await using var tx=c.BeginTransaction(System.Data.IsolationLevel.Serializable);
 // The group card is read through a store scoped by access; VergiNo is preferred, TckNo is used
 // when it is blank, and without either the request is refused.
 if(f.GroupCustomerId>0){var group=await new CustomerGuideReportStore(c,menu.SirketNo,settings.CommandTimeoutSeconds,access,tx).Card(f.GroupCustomerId,ct);
  var taxId=CustomerGuideReportRules.Text(group,"VergiNo");if(string.IsNullOrWhiteSpace(taxId))taxId=CustomerGuideReportRules.Text(group,"TckNo");
  if(string.IsNullOrWhiteSpace(taxId))throw new CardRuleException("Grup şirketi detayı için Vergi No veya T.C. Kimlik No gerekli.",409);
  f=f with{TaxId=taxId};}
 var value=await new CustomerAgingDetailStore(c,tx,menu.SirketNo,settings.CommandTimeoutSeconds).Read(
  new CustomerAgingDetailFilter(f.CustomerId,f.Automatic,f.Sort,false,"all",0,0,null),access,interest,ct,f);
 // Web defaults give camelCase property names, which the column names below expect.
 var result=JsonSerializer.SerializeToElement(value,new JsonSerializerOptions(JsonSerializerDefaults.Web));
 var columns="customerCode:string customerName:string date:dateTime number:string description:string type:string amount:decimal openAmount:decimal foreignAmount:decimal currency:string openForeignAmount:decimal due:dateTime termDays:decimal differenceDays:decimal runningOpen:decimal valor:decimal project:string groupCode:string groupName:string customerId:int id:int"
  .Split(' ').Select(static s=>{var p=s.Split(':');return new ReportDataColumn(p[0],p[1]);}).ToArray();
 // Each item becomes a dictionary keyed by column name; GetProperty throws if an item lacks a
 // listed property.
 var rows=result.GetProperty("items").EnumerateArray().Select(r=>columns.ToDictionary(x=>x.Name,x=>JsonValue(r.GetProperty(x.Name),x.Type))).ToArray();
 return new{snapshot=new ReportDataSnapshot("CariRapor","CariYaslandirmaDetay","XtraReportBosSerbestRapor",[new ReportDataTable("CariYaslandirmaDetay",columns,rows)]),values=result};
 }
 /// <summary>
 /// JSON null stays null; otherwise the value is read as the declared type, and unknown types are
 /// read as strings.
 /// </summary>
 internal static object JsonValue(JsonElement v,string type)=>v.ValueKind==JsonValueKind.Null?null!:type switch{
  "decimal"=>v.GetDecimal(),"int"=>v.GetInt32(),"dateTime"=>v.GetDateTime(),_=>v.GetString()!};
}
