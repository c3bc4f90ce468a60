/*
 * Reads and writes budget records in an ERP database for the company and user held by a
 * BudgetContext: sales targets, customer targets, dynamic product groups, service budgets with
 * their movements, and forecasts. Top-level operations such as Command, ConsoleRows,
 * MovementCommand and TargetRows open a Serializable transaction on the shared SqlConnection, run
 * every query inside it and commit before returning. Read always adds @company, and
 * SqlFinancialReportScope predicates limit rows to what the caller may see. Edits carry a version
 * token built by RecordVersion or Version over the rows the screen showed, and a mismatch raises a
 * 409 CardRuleException. Target sales are summed from BelgeDetaylari with the sign flipped, so
 * outgoing rows count as positive.
 */
namespace Allevik.Platform.Server;
using System.Data;
using System.Globalization;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
/// <summary>
/// Holds the connection, the caller's company and access context, and the command timeout. The
/// constructor sets all three and every method shares them; Write and Exec expect a transaction
/// that is already open on this connection.
/// </summary>
internal sealed class BudgetStore{private SqlConnection connection;private BudgetContext context;private int timeout;
/// <summary>
/// Reads a column as invariant-culture text, so a missing key or a null value gives an empty string
/// rather than throwing.
/// </summary>
static string S(IReadOnlyDictionary<string,object?> r,string key)=>Convert.ToString(r.GetValueOrDefault(key),CultureInfo.InvariantCulture)??"";
/// <summary>
/// Builds the budget console in one Serializable transaction. It reads the visible customers and
/// sellers and the dynamic groups. For filter.Type "all" it walks both customer targets and seller
/// targets, for "customer" or "product" only one kind. Targets outside the filter period are
/// skipped. A detail line is kept when it resolves to a visible person, or when Access.Unrestricted
/// is set. Calculate memoizes sales per customer flag, key, group and period, and gives zero sales
/// when the group has no single-statement SELECT definition. A parse failure becomes a 409. Sales
/// use to.Date.AddDays(1) as an exclusive end, so the whole last day is counted. Output rows are
/// numbered from 1.
/// </summary>
internal async Task<object> ConsoleRows(BudgetConsoleFilter filter,CancellationToken ct){using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var scope=new SqlFinancialReportScope(connection,tx,context.Access,timeout,SqlXmlList.Rows);var customerScope=await scope.Where("Cariler","c",ct);var sellerScope=await scope.Where("Plasiyer","p",ct);(string,object?)[] accessArgs={("@codes",SqlXmlList.Serialize(context.Access.Codes)),("@departments",SqlXmlList.Serialize(context.Access.Departments)),("@types",SqlXmlList.Serialize(context.Access.HiddenTypes))};var customers=await Read(tx,"SELECT c.CariId,c.Kodu,c.Adi FROM dbo.Cariler c WHERE "+customerScope+" ORDER BY c.CariId",ct,accessArgs);var sellers=await Read(tx,"SELECT p.PlasiyerId,p.Kodu,p.Adi FROM dbo.Plasiyer p WHERE "+sellerScope+" ORDER BY p.PlasiyerId",ct,accessArgs);var groups=await Rows("groups",tx,ct);var parts=new List<Allevik.Platform.Application.BudgetConsoleRules.Part>();foreach(var customer in new[]{true,false}.Where(b=>filter.Type=="all"||filter.Type==(b?"customer":"product"))){var key=customer?"customer-targets":"targets";var targets=await Read(tx,"SELECT * FROM dbo.["+BudgetRules.Mode(key).Table+"] WHERE SIRKETNO=@company AND (@tracking=0 OR TAKIPTE=1) ORDER BY ID",ct,("@tracking",filter.Tracking));foreach(var target in targets){DateTime?targetFrom=target["TARIH_BAS"] as DateTime?,targetTo=target["TARIH_BIT"] as DateTime?;if(!Allevik.Platform.Application.BudgetConsoleRules.Intersect(targetFrom,targetTo,filter.From,filter.To,out var visibleFrom,out var visibleTo))continue;foreach(var d in await Lines(Convert.ToInt32(target["ID"]),tx,ct,key)){var code=S(d,customer?"CARI_KOD":"ST_KOD").Trim();var id=customer?Convert.ToInt32(d.GetValueOrDefault("CariId")??0):0;var people=customer?customers:sellers;var idName=customer?"CariId":"PlasiyerId";var person=people.FirstOrDefault(c=>customer&&d.GetValueOrDefault("CariId")!=null?Convert.ToInt32(c[idName])==id:S(c,"Kodu").Equals(code,StringComparison.OrdinalIgnoreCase));if(person!=null||context.Access.Unrestricted){if(person!=null){id=Convert.ToInt32(person[idName]);code=S(person,"Kodu");}var productGroup=S(target,"URUN_GRUP");parts.Add(new(customer,id,code,customer?person==null?code:string.IsNullOrEmpty(S(person,"Adi"))?code:S(person,"Adi"):string.IsNullOrEmpty(productGroup)?S(target,"ADI"):productGroup,customer?"":person==null?code:string.IsNullOrEmpty(S(person,"Adi"))?code:code+" - "+S(person,"Adi"),S(target,"ADI"),productGroup,S(target,"HEDEF_TUR"),N(d,"HEDEF"),N(d,"PRIMORAN"),visibleFrom,visibleTo,targetFrom,targetTo));}}}}var documentScope=await scope.Where("BelgeDetaylari","d",ct);var materialScope=await scope.Where("Malzemeler","m",ct);var cache=new Dictionary<string,Allevik.Platform.Application.BudgetConsoleRules.Sales>();async Task<Allevik.Platform.Application.BudgetConsoleRules.Sales>Calculate(Allevik.Platform.Application.BudgetConsoleRules.Part part,DateTime from,DateTime to){ct.ThrowIfCancellationRequested();var key=$"{part.Customer}|{part.Key}|{part.ProductGroup}|{from:O}|{to:O}";if(cache.TryGetValue(key,out var existing))return existing;var group=groups.FirstOrDefault(g=>S(g,"grupadi").Equals(part.ProductGroup,StringComparison.OrdinalIgnoreCase)&&S(g,"cumle").TrimStart().StartsWith("SELECT",StringComparison.OrdinalIgnoreCase)&&!S(g,"cumle").Contains(';'));if(group==null||string.IsNullOrWhiteSpace(S(group,"cumle")))return cache[key]=new(0,0,0,0,0,0,0,0);BudgetGroupPredicate definition;try{definition=BudgetGroupRules.Parse(S(group,"cumle"));}catch(ArgumentException ex){throw new CardRuleException($"Ürün grubu '{part.ProductGroup}' için satış hesabı doğrulanamadı. {ex.Message}",409);}var predicate=definition.Range?$"m.[{definition.Field}] BETWEEN @first AND @last":$"m.[{definition.Field}] IN(SELECT [value] FROM {SqlXmlList.Rows("@values")})";var dimension=part.Customer?"d.CariHesapId":"d.PlasiyerId";var sql=$"SELECT CAST(ISNULL(SUM(CAST(d.Net AS decimal(18,5))*d.GirisCikisKodu*-1),0) AS decimal(18,5)) Net,CAST(ISNULL(SUM(CAST(d.Brut AS decimal(18,5))*d.GirisCikisKodu*-1),0) AS decimal(18,5)) Gross,CAST(ISNULL(SUM(CAST(d.AnaMiktari AS decimal(18,5))*d.GirisCikisKodu*-1),0) AS decimal(18,5)) Quantity,CAST(ISNULL(SUM(CAST(d.AnaMiktari AS decimal(18,5))*d.GirisCikisKodu*-1*ISNULL(m.Brm1NetKg,0)),0) AS decimal(18,5)) Kg,CAST(ISNULL(SUM(CAST(d.AnaMiktari AS decimal(18,5))*d.GirisCikisKodu*-1/CASE WHEN ISNULL(m.Brm2Carpan,0)=0 THEN 1 ELSE m.Brm2Carpan END),0) AS decimal(18,5)) Boxes,CAST(ISNULL(SUM(CAST(d.GenelTutar AS decimal(18,5))*d.GirisCikisKodu*-1),0) AS decimal(18,5)) Total,COUNT(DISTINCT d.MalzemeId) Products,COUNT(DISTINCT d.CariHesapId) Points FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId JOIN dbo.Cariler c ON c.CariId=d.CariHesapId WHERE {documentScope} AND {materialScope} AND {customerScope} AND {predicate} AND {dimension}=@key AND d.Tarih>=@from AND d.Tarih<@to AND d.Turu IN(8,3,7,9,18,13) AND d.GirisCikisKodu<>0 AND (d.EmanetSevkId=0 OR d.EmanetSevkId IS NULL)"+(context.CanHidden?"":" AND ISNULL(d.GizliBelge,0)=0");var rows=await Read(tx,sql,ct,accessArgs.Concat(new(string,object?)[]{("@first",definition.From),("@last",definition.To),("@values",SqlXmlList.Serialize(definition.Values)),("@key",part.Key),("@from",from),("@to",to.Date.AddDays(1))}).ToArray());var row=rows.Single();return cache[key]=new(N(row,"Net"),N(row,"Gross"),N(row,"Quantity"),N(row,"Kg"),N(row,"Boxes"),N(row,"Total"),Convert.ToInt32(row["Products"]),Convert.ToInt32(row["Points"]));}var result=await Allevik.Platform.Application.BudgetConsoleRules.Build(parts,Calculate,ct);await tx.CommitAsync(ct);return result.Select((r,i)=>{var d=typeof(Allevik.Platform.Application.BudgetConsoleRules.Row).GetProperties().ToDictionary(p=>p.Name,p=>p.GetValue(r));d["id"]=i+1;return AccountingVoucherStore.Exact(d);}).ToArray();}
/// <summary>
/// Stores the dependencies as given; nothing is opened or checked here.
/// </summary>
public BudgetStore(SqlConnection connection,BudgetContext context,int timeout){this.connection=connection;this.context=context;this.timeout=timeout;}
internal async Task<List<Dictionary<string,object?>>> Read(SqlTransaction? tx,string sql,CancellationToken ct,params(string,object?)[] args)=>await SqlRowReader.Read(connection,tx,sql,timeout,ct,new(string,object?)[]{("@company",context.Company)}.Concat(args).ToArray());
/// <summary>
/// Delegates the version token to AccountingVoucherStore, so tokens from both stores are built the
/// same way.
/// </summary>
internal static string Version(object? value)=>AccountingVoucherStore.Version(value);
/// <summary>
/// The value must be a sequence of row dictionaries, otherwise the cast throws
/// InvalidCastException. Each row goes through AccountingVoucherStore.Exact.
/// </summary>
internal static object Exact(object? value)=>((IEnumerable<Dictionary<string,object?>>)value!).Select(AccountingVoucherStore.Exact);
string Scope(BudgetMode mode)=>mode.Key=="groups"?"(SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu=N'')":"["+mode.Company+"]=@company";
/// <summary>
/// UPDLOCK and HOLDLOCK are added only when a transaction is given, so rows read for an edit stay
/// locked until commit. Each service row gets four sums from documents and free movements, with
/// null sums stored as 0. The row then gets three balances from BudgetRules.Balances: Satis becomes
/// HizmetBakiye, Bakiye becomes SerbestBakiye and Kazanc becomes ToplamBakiye. Customer targets are
/// kept only when every line names a visible customer; an ErpAccessDeniedException drops the row
/// rather than failing the list.
/// </summary>
internal async Task<List<Dictionary<string,object?>>> Rows(string key,SqlTransaction? tx,CancellationToken ct){var mode=BudgetRules.Mode(key);var rows=await Read(tx,$"SELECT * FROM dbo.[{mode.Table}] {(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE {Scope(mode)} ORDER BY {(key=="groups"?"grupadi,Id":"["+mode.Id+"]")}",ct);if(key=="services")foreach(var row in rows){var totals=await Read(tx,"SELECT (SELECT SUM(Net) FROM dbo.BelgeDetaylari WHERE ButceId=@id AND GirisCikisKodu<>0 AND Turu IN(4,3,1)) AlinanHizmetTutari,(SELECT SUM(Net) FROM dbo.BelgeDetaylari WHERE ButceId=@id AND GirisCikisKodu<>0 AND Turu IN(8,9,7,6)) VerilenHizmetTutari,(SELECT SUM(Tutar) FROM dbo.ButceSerbestHareket WHERE ButceId=@id AND Turu=0) SerbestBorc,(SELECT SUM(Tutar) FROM dbo.ButceSerbestHareket WHERE ButceId=@id AND Turu=1) SerbestAlacak",ct,("@id",row[mode.Id]));foreach(var total in totals.Single())row[total.Key]=total.Value??0m;var balances=BudgetRules.Balances(N(row,"AlinanHizmetTutari"),N(row,"VerilenHizmetTutari"),N(row,"SerbestBorc"),N(row,"SerbestAlacak"));row["HizmetBakiye"]=balances.Satis;row["SerbestBakiye"]=balances.Bakiye;row["ToplamBakiye"]=balances.Kazanc;}if(key=="customer-targets"){var visible=new List<Dictionary<string,object?>>();foreach(var row in rows){try{await DemandCustomerTarget(Convert.ToInt32(row[mode.Id]),tx,ct);visible.Add(row);}catch(ErpAccessDeniedException){}}rows=visible;}return rows;}
internal async Task<Dictionary<string,object?>> Row(string key,int id,SqlTransaction? tx,CancellationToken ct){var mode=BudgetRules.Mode(key);
// For customer targets the access check runs before the read, so a hidden target is denied even if
// it exists. The company scope makes an id of another company look the same as a missing one
// (404).
if(key=="customer-targets")await DemandCustomerTarget(id,tx,ct);var rows=await Read(tx,$"SELECT * FROM dbo.[{mode.Table}] {(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE [{mode.Id}]=@id AND {Scope(mode)}",ct,("@id",id));return rows.SingleOrDefault()??throw new CardRuleException("Bütçe kaydı bulunamadı veya başka şirkete ait.",404);}
/// <summary>
/// Detail rows belong to a header through HEDEF_REF. The key only picks the detail table, and it
/// defaults to seller targets.
/// </summary>
internal Task<List<Dictionary<string,object?>>> Lines(int id,SqlTransaction? tx,CancellationToken ct,string key="targets")=>Read(tx,"SELECT * FROM dbo.["+BudgetRules.DetailTable(key)+"] "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE HEDEF_REF=@id ORDER BY ID",ct,("@id",id));
/// <summary>
/// The token covers the header plus the parts a save replaces: target lines, or for groups every
/// definition row with the same grupadi in scope. Command and ValidateCustomerLines compare it with
/// the client's token.
/// </summary>
internal async Task<string> RecordVersion(string key,int id,SqlTransaction? tx,CancellationToken ct){var header=await Row(key,id,tx,ct);object?detail=BudgetRules.IsTarget(key)?await Lines(id,tx,ct,key):null;if(key=="groups")detail=await Read(tx,$"SELECT * FROM dbo.ST_TABLO_RAPOR_URUNGRUP {(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE grupadi=@name AND {Scope(BudgetRules.Mode(key))} ORDER BY Id",ct,("@name",header["grupadi"]));return Version(new{header,detail});}
/// <summary>
/// Checks the values against the table schema read inside the same transaction before writing. The
/// returned id is the new key when id is 0.
/// </summary>
internal async Task<int> Write(SqlTransaction tx,string table,string key,int id,Dictionary<string,object?>values,CancellationToken ct){SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,table,timeout,ct),values,false);return await SqlRecordWriter.Write(connection,tx,table,key,id,values,timeout,ct);}
internal async Task Exec(SqlTransaction tx,string sql,CancellationToken ct,params(string,object?)[]args){using var q=new SqlCommand(sql,connection,tx){CommandTimeout=timeout};foreach(var arg in args)q.Parameters.AddWithValue(arg.Item1,arg.Item2??DBNull.Value);await q.ExecuteNonQueryAsync(ct);}

// Readable name of a budget card in the audit log.
internal static string AuditName(string key)=>key switch{"targets"=>"Satış Hedefi","customer-targets"=>"Cari Satış Hedefi","groups"=>"Dinamik Grup","services"=>"Hizmet Bütçesi","forecasts"=>"Finansal Tahmin",_=>key};
/// <summary>
/// For "targets" this gives "Web App · Bütçe · Satış Hedefi · ". An unknown key is used as written.
/// </summary>
internal static string AuditPrefix(string key)=>"Web App · Bütçe · "+AuditName(key)+" · ";
/// <summary>
/// The action is split at the first " · " into a card key and a verb, and the verb is turned into
/// its Turkish label. For example "forecasts · approve" is logged as "Bütçe · Finansal Tahmin ·
/// Onaylandı Yap" with the SaveForecast kind. "Serbest hareket ekle" has no separator, so the whole
/// text passes through AuditName unchanged.
/// </summary>
internal Task Log(SqlTransaction tx,int id,string action,CancellationToken ct,bool added=false,bool deleted=false,string? details=null)
   {var parts=action.Split(" · ",2);var english=parts.Length<2?"":parts[1]switch{"save"=>"Kaydet","delete"=>"Sil","approve"=>"Onaylandı Yap","unapprove"=>"Onaylanmadı Yap","seen"=>"Hesap Görüldü","unseen"=>"Hesap Görülmedi",_=>parts[1]};var address=AuditName(parts[0])+(parts.Length==2?" · "+english:"");return ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,action.StartsWith("forecasts ·",StringComparison.Ordinal)?GeneralOperationKinds.SaveForecast:GeneralOperationKinds.Budget,1,id,"Bütçe · "+address,added,ct,deleted,null,details);}

/// <summary>
/// Runs save, delete, approve or unapprove for one budget card in a single Serializable
/// transaction. Any exception rolls the transaction back before it is rethrown.
/// </summary>
internal async Task<object> Command(string key,string action,BudgetCommand input,CancellationToken ct){
 // A token from another user or company session is refused before any database work.
 if(input.Scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);
 var mode=BudgetRules.Mode(key);using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
 // For an existing record the row is loaded first (404 when missing or out of scope), then its
 // current version must equal the one the client read. A concurrent edit therefore fails with 409
 // instead of being overwritten.
 try{var id=input.Id;Dictionary<string,object?>?old=null;string?expected=null;if(id>0){old=await Row(key,id,tx,ct);expected=input.Version;if(expected!=await RecordVersion(key,id,tx,ct))throw new Allevik.Platform.Application.CardRuleException("Kayıt başka bir işlemde değişti. Yeniden açın.",409);}
 // BudgetRules.Parse builds the column values from the input and the old row. The company column
 // is forced to the caller's company whatever the input says.
 if(action=="save"){var values=BudgetRules.Parse(mode,input,old);values[mode.Company]=context.Company;
  // When the forecast's TuruYazi text is unchanged, Turu is left out of the written values.
  if(key=="forecasts"&&old!=null&&Equals(values["TuruYazi"],old["TuruYazi"]))values.Remove("Turu");
  // A value outside a field's option list is rejected only for new records or changed values, so a
  // stored legacy value can be saved again unchanged.
  foreach(var field in mode.Fields.Where(f=>f.Options!=null)){if(!field.Options!.Contains(Convert.ToString(values[field.Key])))if(old==null||!Equals(values[field.Key],old.GetValueOrDefault(field.Key)))throw new ArgumentException(field.Label+" için desteklenen bir değer seçin.");}
  // The uniqueness check on a service budget code runs only when the code is new or changed, and
  // it excludes the record itself through Id<>@id. Audit user and time go to the add columns when
  // id is 0 and to the edit columns otherwise.
  if(key=="services"){var changedCode=old==null||!Equals(old["Kodu"],values["Kodu"]);if(changedCode){var exists=await Read(tx,"SELECT Id FROM dbo.ButceTanimlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND Id<>@id",ct,("@code",values["Kodu"]),("@id",id));if(exists.Count>0)throw new ArgumentException("Bütçe Kodu başka bir kartta kullanılıyor.");}values[id==0?"Ekleyen":"Duzenleyen"]=context.UserName+" · Web App";values[id==0?"EklemeTarihi":"DuzenlemeTarihi"]=DateTime.Now;}
  // Customer target lines are replaced by the validated copies with catalog codes. A seller line
  // must name an active seller of the company or a code that the edited target already held.
  if(BudgetRules.IsTarget(key)){if(key=="customer-targets"){input=input with{Lines=await ValidateCustomerLines(input,tx,ct)};}else{var sellers=await Read(tx,"SELECT Kodu FROM dbo.Plasiyer WHERE SirketKodu=@company AND Aktif=1",ct);var allowed=sellers;var previous=id>0?await Lines(id,tx,ct,"targets"):new();if(input.Lines.Any(l=>allowed.All(r=>Convert.ToString(r["Kodu"])!=l.Code)&&previous.All(r=>Convert.ToString(r["ST_KOD"])!=l.Code)))throw new ArgumentException("Satış Tems(Plasiyer) seçimi geçersiz.");}
  // The product group must match a grupadi in scope. An unchanged group on an existing target is
  // allowed even if it no longer matches.
  var groups=await Rows("groups",tx,ct);if(!groups.Any(r=>Equals(r["grupadi"],values["URUN_GRUP"]))){if(old==null||!Equals(old["URUN_GRUP"],values["URUN_GRUP"]))throw new ArgumentException("Ürün Grubu seçin.");}
  values[id==0?"EkleyenKullaniciAdiSoyadi":"DuzeltenKullaniciAdiSoyadi"]=context.UserName+" · Web App";values[id==0?"EkleyenKullaniciId":"DuzeltenKullaniciId"]=context.UserId;values[id==0?"EklemeZamani":"DuzeltmeZamani"]=DateTime.Now;}
  // An existing group definition cannot be edited, so only the add path writes a groups row. The
  // check runs after validation, just before the header write.
  if(key=="groups"&&id>0)throw new ArgumentException("ERP dinamik grup tanımı yeni kayıt ve silme ile yönetilir.");id=await Write(tx,mode.Table,mode.Id,id,values,ct);
  // Target lines are fully replaced: all detail rows of the header are deleted, then each input
  // line is inserted with ID 0. Customer lines also store CariId.
  if(BudgetRules.IsTarget(key)){await Exec(tx,"DELETE dbo.["+BudgetRules.DetailTable(key)+"] WHERE HEDEF_REF=@id",ct,("@id",id));foreach(var line in input.Lines){var detail=new Dictionary<string,object?>{{"HEDEF_REF",id},{BudgetRules.DetailCode(key),line.Code},{"HEDEF",line.Target},{"PRIMORAN",line.Commission}};if(key=="customer-targets")detail["CariId"]=line.CustomerId;await Write(tx,BudgetRules.DetailTable(key),"ID",0,detail,ct);}}
 }else if(action=="delete"){if(old==null)throw new ArgumentException("Silinecek kayıt seçin.");if(BudgetRules.IsTarget(key))await Exec(tx,"DELETE dbo.["+BudgetRules.DetailTable(key)+"] WHERE HEDEF_REF=@id",ct,("@id",id));if(key=="services"){var used=await Read(tx,"SELECT TOP(1) ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ButceId=@id UNION ALL SELECT TOP(1) Id FROM dbo.ButceSerbestHareket WITH(UPDLOCK,HOLDLOCK) WHERE ButceId=@id",ct,("@id",id));if(used.Count>0)throw new ArgumentException("Bütçe tanımı belgelerde veya serbest hareketlerde kullanılmış; silinemez.");}
  // The delete branch removes target lines first and refuses service budgets that documents or
  // free movements still use. A group is deleted by name, with every definition row of that name,
  // and each sibling row gets its own delete log; the row with the record's id is logged below.
  // After this branch, approve and unapprove on forecasts return changed=false without writing
  // when the state already matches, and otherwise set or clear Onaylayan and OnayTarihi.
  if(key=="groups"){var groups=await Read(tx,"SELECT Id FROM dbo.ST_TABLO_RAPOR_URUNGRUP WITH(UPDLOCK,HOLDLOCK) WHERE grupadi=@name AND "+Scope(mode),ct,("@name",old["grupadi"]));await Exec(tx,"DELETE dbo.ST_TABLO_RAPOR_URUNGRUP WHERE grupadi=@name AND "+Scope(mode),ct,("@name",old["grupadi"]),("@company",context.Company));foreach(var row in groups.Where(r=>Convert.ToInt32(r["Id"])!=id))await Log(tx,Convert.ToInt32(row["Id"]),"groups · delete",ct,deleted:true,details:ErpBusinessLog.Card(null,old["grupadi"],old.GetValueOrDefault("aciklama")));}else await Exec(tx,$"DELETE dbo.[{mode.Table}] WHERE [{mode.Id}]=@id",ct,("@id",id));
 }else if(key=="forecasts"&&action is "approve"or "unapprove"){if(old==null)throw new ArgumentException("Tahmin seçin.");if((old["Onaylandi"]is true)==(action=="approve")){await tx.CommitAsync(ct);return new{id=id,changed=false,message=action=="approve"?"Bu kayıt zaten onaylanmış.":"Bu kayıt zaten onaylı değil."};}await Write(tx,mode.Table,mode.Id,id,new(){{"Onaylandi",action=="approve"},{"Onaylayan",action=="approve"?context.UserName+" · Web App":null},{"OnayTarihi",action=="approve"?DateTime.Now:null}},ct);}else throw new ArgumentException("Bütçe komutu geçersiz.");
 // One log per command: added when the input had no id, deleted for deletes. Deletes record the
 // old code, name and description, whose column names depend on the card key.
 await Log(tx,id,key+" · "+action,ct,added:input.Id==0,deleted:action=="delete",details:action=="delete"?ErpBusinessLog.Card(old?.GetValueOrDefault("Kodu"),old?.GetValueOrDefault(key=="groups"?"grupadi":BudgetRules.IsTarget(key)?"ADI":"Adi"),old?.GetValueOrDefault(key=="groups"?"aciklama":"Aciklama")):null);await tx.CommitAsync(ct);return new{id=id,validationAccepted=true};}
 catch{if(tx.Connection!=null)await tx.RollbackAsync(CancellationToken.None);throw;}
}

/// <summary>
/// A missing key or a null value reads as 0. Otherwise the value is converted with the invariant
/// culture.
/// </summary>
internal static decimal N(IReadOnlyDictionary<string,object?>r,string key)=>r.GetValueOrDefault(key)==null?0:Convert.ToDecimal(r[key],CultureInfo.InvariantCulture);

// Returns authorized customer records even when that customer has no target.
internal async Task<List<Dictionary<string,object?>>> CustomerChoices(SqlTransaction tx,CancellationToken ct,bool range=false,string first="",string last="")
   {var c=await new SqlFinancialReportScope(connection,tx,context.Access,timeout,null).Where("Cariler","c",ct);return await Read(tx,$"SELECT c.CariId id,c.Kodu code,c.Adi name,c.VergiNo taxNumber,c.Aktif active FROM dbo.Cariler c WITH(HOLDLOCK) WHERE {c} AND (@range=0 OR c.Aktif=1 AND c.Kodu BETWEEN @first AND @last) ORDER BY c.Kodu,c.CariId",ct,("@range",range),("@first",first),("@last",last),("@codes",JsonSerializer.Serialize(context.Access.Codes)),("@departments",JsonSerializer.Serialize(context.Access.Departments)),("@types",JsonSerializer.Serialize(context.Access.HiddenTypes)));}
/// <summary>
/// Every stored line must resolve to a customer the caller may see, otherwise
/// ErpAccessDeniedException is thrown for the whole target. With normalize, CariId and CARI_KOD are
/// rewritten from the catalog; TargetRows passes false to keep the stored values.
/// DemandCustomerTarget below calls this only to trigger the check, using its own short transaction
/// when none is given.
/// </summary>
internal async Task<List<Dictionary<string,object?>>> CustomerLines(int id,SqlTransaction? tx,CancellationToken ct,bool normalize=true)
   {var lines=await Lines(id,tx,ct,"customer-targets");var people=await CustomerChoices(tx,ct);foreach(var line in lines){var customer=ResolveCustomer(line,people)??throw new ErpAccessDeniedException();if(normalize){line["CariId"]=customer["id"];line["CARI_KOD"]=customer["code"];}}return lines;}
/// <summary>
/// A positive CariId wins. A line without one, where null gives 0, falls back to matching CARI_KOD
/// against the catalog code.
/// </summary>
static Dictionary<string,object?>? ResolveCustomer(Dictionary<string,object?>line,List<Dictionary<string,object?>>people)
   {var id=Convert.ToInt32(line.GetValueOrDefault("CariId")??0);return people.FirstOrDefault(c=>id>0?Convert.ToInt32(c["id"])==id:Equals(c["code"],line.GetValueOrDefault("CARI_KOD")));}
// Rejects a customer target whose detail rows name a customer hidden from the caller.
async Task DemandCustomerTarget(int id,SqlTransaction?tx,CancellationToken ct){SqlTransaction?owned=null;if(tx==null)owned=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{await CustomerLines(id,tx??owned!,ct);if(owned!=null)await owned.CommitAsync(ct);}finally{owned?.Dispose();}}

// Every line must name a customer visible to the caller; an inactive customer is accepted
// only when the edited or copied target already held it. The code is taken from the catalog.
async Task<BudgetTargetLine[]>ValidateCustomerLines(BudgetCommand input,SqlTransaction tx,CancellationToken ct)
   {var people=await CustomerChoices(tx,ct);List<Dictionary<string,object?>> previous=input.Id>0?await CustomerLines(input.Id,tx,ct):new();if(input.CopyFromId>0&&(input.Id!=0||input.CopyVersion!=await RecordVersion("customer-targets",input.CopyFromId,tx,ct)))throw new CardRuleException("Kopyalanan hedef değişti. Kaydı yeniden açın.",409);if(input.CopyFromId>0)previous=await CustomerLines(input.CopyFromId,tx,ct);
   // Each line is matched by CustomerId in the visible list. An inactive customer passes only when
   // the previous lines (the edited target, or the copy source when copying) already contained
   // that id. Copying is allowed only into a new record whose CopyVersion still matches the
   // source.
   var resolved=new List<BudgetTargetLine>();foreach(var line in input.Lines){var customer=people.SingleOrDefault(c=>Convert.ToInt32(c["id"])==line.CustomerId);if(customer==null||(customer["active"] is not true&&!previous.Any(p=>Convert.ToInt32(p["CariId"])==line.CustomerId)))throw new ErpAccessDeniedException();resolved.Add(line with{Code=Convert.ToString(customer["code"])??""});}
   return resolved.ToArray();}

// Paginated, allowlisted search for ERP's group-based material definition tables.
// The Web App supplies only a bounded request; SQL fragments come from fixed columns.
internal async Task<object> GroupLookup(BudgetLookupQuery query,CancellationToken ct)
   {
   // Kind must be 0 to 3, the search at most 100 characters, the page at least 1 and the page size
   // between 1 and 100.
   if(query.Kind is<0or>3||query.Search?.Length>100||query.Page<1||query.PageSize is<1or>100)throw new ArgumentException("Grup seçimi, sayfa veya arama geçersiz.");
   // Material lookups (Kind 0) expose extra columns for sorting and filtering, and the other kinds
   // only id, code and name. Sort reaches the ORDER BY text only after it passes this check.
   var fields=(query.Kind==0?new[]{"id","code","name","unit","category","subcategory","brand"}:new[]{"id","code","name"}).ToDictionary(k=>k,_=>"text");if(!fields.ContainsKey(query.Sort))throw new ArgumentException("Grup seçim sırası geçersiz.");
   // One serializable transaction keeps the count and the page consistent.
   using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
   try{
   // Kind indexes two parallel arrays. For example, Kind 2 reads MalzemeAltKategoriler and uses
   // AltKategorikodu as both id and code.
   var table=new[]{"Malzemeler","MalzemeKategorileri","MalzemeAltKategoriler","MalzemeGruplari"}[query.Kind];var code=new[]{"Kodu","Kategorikodu","AltKategorikodu","GrupKodu"}[query.Kind];
   // The access predicate is written for alias m, which the CTE below uses.
   var txScope=await new SqlFinancialReportScope(connection,tx,context.Access,timeout,null).Where(table,"m",ct);
   // One command object carries the parameters for both the count and the page query, so they
   // filter identically.
   using var q=new SqlCommand{Connection=connection,Transaction=tx,CommandTimeout=timeout}; q.Parameters.AddWithValue("@company",context.Company);q.Parameters.AddWithValue("@codes",JsonSerializer.Serialize(context.Access.Codes));q.Parameters.AddWithValue("@departments",JsonSerializer.Serialize(context.Access.Departments));q.Parameters.AddWithValue("@search",query.Search??"");
   var details=query.Kind==0?","+MaterialLookupPresentation.Columns("m"):"";
   // id and code both come from the table's code column. Only materials add the presentation
   // columns.
   var cte=$"WITH choices AS(SELECT m.[{code}] id,m.[{code}] code,m.Adi name {details} FROM dbo.[{table}] m WHERE {txScope}) ";
   // An empty search matches every row. Otherwise the text must occur in "code name", for example
   // "AB" matches code "XAB1". GridSqlFilters adds its own parameters to q.
   var where="(@search=N'' OR CHARINDEX(@search,code+N' '+name)>0) AND "+GridSqlFilters.Build(query.Filters,q,fields);
   // The total is counted before paging, on the same filter.
   q.CommandText=cte+"SELECT COUNT_BIG(*) FROM choices WHERE "+where;var total=Convert.ToInt64(await q.ExecuteScalarAsync(ct));
   // checked makes an overflowing offset throw. Page 3 with size 50 gives offset 100.
   q.Parameters.AddWithValue("@offset",checked((query.Page-1)*query.PageSize));q.Parameters.AddWithValue("@size",query.PageSize);
   // Sorting by name or another column adds code as a tie-breaker, so paging stays stable. Sorting
   // by id or code needs none, since both hold the code.
   var orderCode=query.Sort is "code"or"id"?"":",[code]";
   // The page query reuses the CTE and the filter text, adding order, offset and size.
   q.CommandText=cte+$"SELECT * FROM choices WHERE {where} ORDER BY [{query.Sort}] {(query.Descending?"DESC":"ASC")}{orderCode} OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY";using var reader=await q.ExecuteReaderAsync(ct);
   // DBNull becomes null in each row. The reader is closed before the commit on the same
   // connection.
   var rows=new List<Dictionary<string,object?>>();while(await reader.ReadAsync(ct)){var row=new Dictionary<string,object?>();for(var i=0;i<reader.FieldCount;i++)row[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);rows.Add(row);}await reader.CloseAsync();await tx.CommitAsync(ct);
   // The result always reports exceeded as false.
   return new{choices=rows,total,exceeded=false};}finally{if(tx!=null)await tx.DisposeAsync();}}
// Denies access when any budget-linked document row is hidden from the caller.
internal async Task DemandServiceScope(SqlTransaction tx,CancellationToken ct,int id=0)
   {var scope=new SqlFinancialReportScope(connection,tx,context.Access,timeout,null);var documentScope=await scope.Where("BelgeDetaylari","d",ct);var c=await scope.Where("Cariler","c",ct);
   // One row is enough to deny access. The query looks for a row on any of the company's budgets,
   // or only on budget @id when it is non-zero, whose document is out of scope, whose existing
   // customer is out of scope, or which is hidden while the caller cannot see hidden documents.
   // Rows without a customer are judged only by the document rules.
   var rows=await Read(tx,$"SELECT TOP(1) d.ID FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Cariler c ON c.CariId=d.CariHesapId WHERE d.ButceId IN(SELECT Id FROM dbo.ButceTanimlari WHERE SirketKodu=@company) AND (@id=0 OR d.ButceId=@id) AND d.GirisCikisKodu<>0 AND (NOT ({documentScope}) OR (c.CariId IS NOT NULL AND NOT ({c})) OR (@hidden=0 AND d.GizliBelge=1))",ct,("@id",id),("@hidden",context.CanHidden),("@codes",JsonSerializer.Serialize(context.Access.Codes)),("@departments",JsonSerializer.Serialize(context.Access.Departments)),("@types",JsonSerializer.Serialize(context.Access.HiddenTypes)));
   if(rows.Count>0)throw new ErpAccessDeniedException();}
/// <summary>
/// Row fails with 404 when the budget is missing or belongs to another company. The scope check
/// then denies the whole list if any linked document is hidden from the caller.
/// </summary>
internal async Task<(List<Dictionary<string,object?>>documents,List<Dictionary<string,object?>>advances)>MovementRows(int id,SqlTransaction tx,CancellationToken ct)
   {await Row("services",id,tx,ct);await DemandServiceScope(tx,ct,id);
   // GirisCikisKodu 1 puts the net amount in Borc and -1 in Alacak, and the VAT-included columns
   // are split the same way. For Turu up to 9 the record time comes from the document header's
   // creation time.
   var documents=await Read(tx,"SELECT d.ID,d.Tarih,d.No,d.Aciklama,d.ButceHesapGoruldu,d.ButceHesapGorulmeTarihi,d.BelgeId,d.Turu,d.BolumKodu,d.GizliBelge,c.Kodu CariKodu,c.Adi CariAdi,CASE WHEN d.GirisCikisKodu=1 THEN d.Net ELSE 0 END Borc,CASE WHEN d.GirisCikisKodu=-1 THEN d.Net ELSE 0 END Alacak,CASE WHEN d.GirisCikisKodu=1 THEN d.GenelTutar ELSE 0 END KdvliBorc,CASE WHEN d.GirisCikisKodu=-1 THEN d.GenelTutar ELSE 0 END KdvliAlacak,CASE WHEN d.Turu<=9 THEN b.EklemeZamani ELSE d.Tarih END KayitTarihi FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Cariler c ON c.CariId=d.CariHesapId LEFT JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId WHERE d.SirketKodu=@company AND d.ButceId=@id AND d.GirisCikisKodu<>0 ORDER BY d.ButceHesapGorulmeTarihi,d.Tarih,d.ID",ct,("@id",id));
   // Free movements of Turu 0 are debits and Turu 1 credits.
   var advances=await Read(tx,"SELECT *,CASE WHEN Turu=0 THEN Tutar ELSE 0 END Borc,CASE WHEN Turu=1 THEN Tutar ELSE 0 END Alacak FROM dbo.ButceSerbestHareket WHERE ButceId=@id ORDER BY Id",ct,("@id",id));
   // Running balances in listed order; the VAT-included balance is kept for documents only.
   foreach(var rows in new[]{documents,advances}){decimal plain=0,vat=0;foreach(var r in rows){plain+=N(r,"Borc")-N(r,"Alacak");r["Bakiye"]=plain;if(rows==documents){vat+=N(r,"KdvliBorc")-N(r,"KdvliAlacak");r["KdvliBakiye"]=vat;}}}
   // With debits 100 then credits 30, Bakiye reads 100 and then 70. Advances start again from
   // zero.
   return(documents,advances);}
/// <summary>
/// The version covers the header and both movement lists, and MovementCommand recomputes it the
/// same way before changing anything.
/// </summary>
internal async Task<object>Movements(int id,CancellationToken ct){using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var header=await Row("services",id,tx,ct);var rows=await MovementRows(id,tx,ct);var version=Version(new{header,documents=rows.documents,advances=rows.advances});await tx.CommitAsync(ct);return new{id,scope=context.Scope,version,header=CardRecordValues.Text(header),documents=Exact(rows.documents),advances=Exact(rows.advances)};}finally{if(tx!=null)await tx.DisposeAsync();}}
/// <summary>
/// Adds or deletes free movements and marks documents seen or unseen on one service budget, all
/// inside one transaction.
/// </summary>
internal async Task<object>MovementCommand(string action,BudgetCommand input,CancellationToken ct)
   {if(input.Scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti.",409);
   using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{
    // Row and MovementRows also check that the budget exists and is fully visible before any
    // change.
    var header=await Row("services",input.ParentId,tx,ct);var rows=await MovementRows(input.ParentId,tx,ct);
    // Any change to the header or either list since the screen loaded causes a 409.
    if(input.Version!=Version(new{header,documents=rows.documents,advances=rows.advances}))throw new CardRuleException("Bütçe hareketleri değişti. Yenileyin.",409);
    // Free-save requires Values with Turu "0" or "1". The date and amount are parsed by
    // BudgetRules, which raises its own errors.
    if(action=="free-save")
       {var f=input.Values??throw new ArgumentException("Serbest hareket alanları eksik.");if(f.GetValueOrDefault("Turu")is not("0"or"1"))throw new ArgumentException("Serbest hareket türü geçersiz.");
       // A new free movement is always inserted with Id 0 and tied to ParentId.
       var id=await Write(tx,"ButceSerbestHareket","Id",0,new(){{"ButceId",input.ParentId},{"Tarih",BudgetRules.Date(f.GetValueOrDefault("Tarih")??"","Tarih")},{"Turu",int.Parse(f["Turu"])},{"No",f.GetValueOrDefault("No")??""},{"Aciklama",f.GetValueOrDefault("Aciklama")??""},{"Tutar",BudgetRules.Number(f.GetValueOrDefault("Tutar")??"","Tutar")}},ct);
       // The action text has no " · ", so Log records it as written.
       await Log(tx,id,"Serbest hareket ekle",ct,added:true);}
    else if(action=="free-delete")
       {if(!rows.advances.Any(r=>Convert.ToInt32(r["Id"])==input.Id))throw new ErpAccessDeniedException();
       // The id must be among the listed advances of this budget. The WHERE clause also requires
       // the same ButceId.
       await Exec(tx,"DELETE dbo.ButceSerbestHareket WHERE Id=@id AND ButceId=@parent",ct,("@id",input.Id),("@parent",input.ParentId));await Log(tx,input.Id,"Serbest hareket sil",ct,deleted:true);}
    else if(action is "seen"or "unseen")
       {if(input.Ids==null||input.Ids.Length==0||input.Ids.Any(id=>!rows.documents.Any(r=>Convert.ToInt32(r["ID"])==id)))throw new ErpAccessDeniedException();
       // Every id must be a listed document of this budget, and duplicates are written once.
       // Unseen clears the seen date to null.
       foreach(var id in input.Ids.Distinct()){await Exec(tx,"UPDATE dbo.BelgeDetaylari SET ButceHesapGoruldu=@seen,ButceHesapGorulmeTarihi=@date WHERE ID=@id AND ButceId=@parent",ct,("@id",id),("@parent",input.ParentId),("@seen",action=="seen"),("@date",action=="seen"?DateTime.Now:null));await Log(tx,id,"Bütçe hareketi · "+action,ct);}}
    else throw new ArgumentException("Hareket komutu geçersiz.");await tx.CommitAsync(ct);return new{validationAccepted=true};}catch{if(tx.Connection!=null)await tx.RollbackAsync(CancellationToken.None);throw;}finally{if(tx!=null)await tx.DisposeAsync();}}
/// <summary>
/// The version is taken over all service rows, not only the year's bulk rows, so it matches what
/// SaveMonthly compares.
/// </summary>
internal async Task<object>Monthly(int year,CancellationToken ct){if(year<2000||year>2100)throw new ArgumentException("Yıl 2000–2100 arasında olmalıdır.");using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{await DemandServiceScope(tx,ct);var rows=await Rows("services",tx,ct);await tx.CommitAsync(ct);return new{year,scope=context.Scope,version=Version(rows),rows=Exact(rows.Where(r=>r["TopluTanim"]is true&&Convert.ToInt32(r["TopluYil"])==year).ToList())};}finally{if(tx!=null)await tx.DisposeAsync();}}
/// <summary>
/// Each line needs a code and exactly twelve monthly amounts.
/// </summary>
internal async Task<object>SaveMonthly(BudgetCommand input,CancellationToken ct)
   {if(input.Scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti.",409);if(input.Year is<2000or>2100||input.Months==null||input.Months.Length==0||input.Months.Any(l=>String.IsNullOrWhiteSpace(l.Code)||l.Amounts==null||l.Amounts.Length!=12))throw new ArgumentException("En az bir bütçe satırı ve on iki aylık tutar girin.");
    // The whole service list must be unchanged since Monthly read it.
    using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var rows=await Rows("services",tx,ct);if(input.Version!=Version(rows))throw new CardRuleException("Bütçe tanımları değişti. Yenileyin.",409);
     // Zero amounts are skipped, so existing months stay untouched. Code " AB " for year Y and
     // month 3 gives "AB-Y-3", running from the first to the last day of that month. A match by
     // Kodu updates the record; otherwise a new active record is inserted. The in-memory list is
     // updated so a repeated line code later in the same request finds that record.
     foreach(var line in input.Months)for(var month=1;month<=12;month++){var value=line.Amounts[month-1];if(value==0)continue;var code=line.Code.Trim()+"-"+input.Year+"-"+month;var old=rows.FirstOrDefault(r=>Equals(r["Kodu"],code));var date=new DateTime(input.Year,month,1);var values=new Dictionary<string,object?>{{"SirketKodu",context.Company},{"Kodu",code},{"Adi",(String.IsNullOrWhiteSpace(line.Name)?line.Code:line.Name)+" - "+BudgetRules.Months[month-1]+" "+input.Year},{"HarcamaHedefi",value},{"Baslangic",date},{"Bitis",date.AddMonths(1).AddDays(-1)},{"TopluTanim",true},{"TopluAy",month},{"TopluYil",input.Year},{old==null?"Ekleyen":"Duzenleyen",context.UserName+" · Web App"},{old==null?"EklemeTarihi":"DuzenlemeTarihi",DateTime.Now}};if(old==null)values["Aktif"]=true;var id=await Write(tx,"ButceTanimlari","Id",old==null?0:Convert.ToInt32(old["Id"]),values,ct);await Log(tx,id,"Toplu tanım",ct,added:old==null);if(old==null){values["Id"]=id;rows.Add(values);}else foreach(var x in values)old[x.Key]=x.Value;}
     await tx.CommitAsync(ct);return new{validationAccepted=true};}catch{if(tx.Connection!=null)await tx.RollbackAsync(CancellationToken.None);throw;}finally{if(tx!=null)await tx.DisposeAsync();}}
/// <summary>
/// Wraps TargetRows and echoes the grouping so the client can lay out the rows.
/// </summary>
internal async Task<object>TargetReport(BudgetTargetFilter filter,CancellationToken ct){var items=await TargetRows(filter,ct);return new{rows=Exact(items),groupBy=filter.GroupBy};}
/// <summary>
/// Checks the period bounds, grouping, output and an optional known target type before any read.
/// The year limits keep the dates within SQL Server datetime.
/// </summary>
internal async Task<List<Dictionary<string,object?>>>TargetRows(BudgetTargetFilter filter,CancellationToken ct)
   {if(filter.From.Year<1753||filter.To.Year>9998||filter.From>filter.To||filter.GroupBy is not("product"or"salesperson"or"totals")||filter.Output is not("report"or"table")||(filter.Type!=""&&!BudgetRules.TargetTypes.Contains(filter.Type)))throw new ArgumentException("Hedef raporu filtreleri geçersiz.");
   // Customer reports use customer-target tables. Totals only exist as report output.
   var key=filter.Customer?"customer-targets":"targets";var mode=BudgetRules.Mode(key);var totals=filter.GroupBy=="totals";if(totals&&filter.Output=="table")throw new ArgumentException("Tablo olarak hedef toplamları alınamaz. Rapor seçeneğini seçin.");
   // The header query below keeps tracked targets overlapping the period. Main 1 with Other 0
   // keeps only main targets (ANA_HEDEF=1), Main 1 with Other 1 keeps all, and Main 0 keeps only
   // targets that are not main.
   using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{
    // Table output by product includes the whole last day.
    var eventFrom=filter.From.Date;var eventTo=filter.Output=="table"&&filter.GroupBy=="product"?filter.To.Date.AddDays(1).AddSeconds(-1):filter.To.Date;var headers=await Read(tx,$"SELECT * FROM dbo.[{mode.Table}] WHERE SIRKETNO=@company AND TAKIPTE=1 AND (TARIH_BAS<=@to AND TARIH_BIT>=@from) AND ((@main=1 AND (@other=1 OR ANA_HEDEF=1)) OR (@main=0 AND ANA_HEDEF=0)) AND (@type=N'' OR HEDEF_TUR=@type) ORDER BY ID",ct,("@from",eventFrom),("@to",eventTo),("@main",filter.Main),("@other",filter.Other),("@type",filter.Type));
    // The code range limits persons only when persons without a target are included and totals are
    // off. Customers also pass through the caller's access scope.
    var people=filter.Customer?await CustomerChoices(tx,ct,!totals&&filter.IncludeWithoutTarget,filter.SalespersonFrom,filter.SalespersonTo):await Read(tx,"SELECT Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND Aktif=1 AND (@include=0 OR Kodu BETWEEN @sellerFrom AND @sellerTo) ORDER BY Kodu",ct,("@include",!totals&&filter.IncludeWithoutTarget),("@sellerFrom",filter.SalespersonFrom),("@sellerTo",filter.SalespersonTo));
    // Sales are calculated from ERP's visible document rows for the target's own date range.
    // The packaging data deliberately comes from the related current ERP material row.
    var scope=new SqlFinancialReportScope(connection,tx,context.Access,timeout,SqlXmlList.Rows);var dScope=await scope.Where("BelgeDetaylari","d",ct);var mScope=await scope.Where("Malzemeler","m",ct);var cScope=await scope.Where("Cariler","customer",ct);
    // Customer lines are access-checked but not rewritten. An unsupported target type or a missing
    // group definition stops the whole report with 409. The first definition row by Id is used.
    var items=new List<Dictionary<string,object?>>();foreach(var h in headers){var id=Convert.ToInt32(h["ID"]);var lines=filter.Customer?await CustomerLines(id,tx,ct,false):await Lines(id,tx,ct,"targets");var type=Convert.ToString(h["HEDEF_TUR"])??"";if(!BudgetRules.TargetTypes.Contains(type))throw new CardRuleException("Hedef türü desteklenmiyor: "+type+". Hedef tanımından düzeltin.",409);var group=await Read(tx,"SELECT TOP(1) * FROM dbo.ST_TABLO_RAPOR_URUNGRUP WHERE grupadi=@group AND "+Scope(BudgetRules.Mode("groups"))+" ORDER BY Id",ct,("@group",h["URUN_GRUP"]));var def=group.SingleOrDefault();if(def==null)throw new CardRuleException("Hedef ürün grubu bulunamadı: "+h["URUN_GRUP"],409);
     Allevik.Platform.Application.BudgetGroupPredicate definition=Allevik.Platform.Application.BudgetGroupRules.Parse(Convert.ToString(def["cumle"])??"");
     // The column name comes from the parsed definition and is bracketed in the SQL.
     var column=definition.Field;
     // Totals ask one row per target; otherwise one row per target line, or per listed
     // person when persons without a target are included.
     var erp=!totals?(filter.GroupBy=="product"&&filter.IncludeWithoutTarget?people.Select(p=>{var code=Convert.ToString(p["code"])??"";return(code,lines.FirstOrDefault(l=>(Convert.ToString(l[BudgetRules.DetailCode(key)])??"")==code));}):((IEnumerable<Dictionary<string,object?>>)(filter.GroupBy=="salesperson"?lines.DistinctBy(r=>Convert.ToString(r[BudgetRules.DetailCode(key)])??""):lines)).Select(l=>{var code=Convert.ToString(l[BudgetRules.DetailCode(key)])??"";return(code,l);})):new[]{("",(Dictionary<string,object?>?)null)};
     // For product grouping with included persons, each listed person is paired with their first
     // line or with null. Salesperson grouping keeps the first line per code. Totals yield a
     // single entry with an empty code.
     foreach(var(code,line)in erp){
      // With included persons, salesperson rows whose code is outside the listed persons are
      // dropped.
      if(filter.GroupBy=="salesperson"&&filter.IncludeWithoutTarget&&!people.Any(p=>Equals(p["code"],code)))continue;
      // The @to argument for every type except Nokta is moved to the last second of TARIH_BIT's
      // day. Nokta uses the stored value.
      await using var cmd=new SqlCommand();cmd.Connection=connection;cmd.Transaction=tx;cmd.CommandTimeout=timeout;
      (string,object?)[] args={("@company",context.Company),("@from",h["TARIH_BAS"]),("@to",type!="Nokta"?((DateTime)h["TARIH_BIT"]!).Date.AddDays(1).AddSeconds(-1):h["TARIH_BIT"]),("@code",code),("@totals",totals),("@codes",SqlXmlList.Serialize(context.Access.Codes)),("@departments",SqlXmlList.Serialize(context.Access.Departments)),("@types",SqlXmlList.Serialize(context.Access.HiddenTypes)),("@first",definition.From),("@last",definition.To)};
      // XML list parameters are typed as Xml, and other nulls become DBNull.
      foreach(var arg in args){if(arg.Item2 is SqlXmlList.Parameter xml)cmd.Parameters.Add(arg.Item1,SqlDbType.Xml).Value=xml.Xml;else cmd.Parameters.AddWithValue(arg.Item1,arg.Item2??DBNull.Value);}
      // The stored group definition is parsed into a column and a range or value list;
      // the values travel as parameters, never as SQL text.
      var predicate=definition.Range?"m.["+column+"] BETWEEN @first AND @last":$"m.[{column}] IN(SELECT [value] FROM {SqlXmlList.Rows("@values")})";
      // @values is needed only for list definitions; ranges use @first and @last.
      if(!definition.Range){cmd.Parameters.Add("@values",SqlDbType.Xml).Value=SqlXmlList.Serialize(definition.Values).Xml;}
      // The SQL is prefixed with SqlXmlList.Materialize text for each XML list the query reads.
      var access=SqlXmlList.Materialize("@codes")+SqlXmlList.Materialize("@departments")+SqlXmlList.Materialize("@types")+(definition.Range?"":SqlXmlList.Materialize("@values"));
      // Multiplying by GirisCikisKodu*-1 makes outgoing rows positive: Net 100 with code -1 adds
      // 100, and with code 1 it subtracts 100. Koli divides by a zero Brm2Carpan as 1. Nokta
      // counts distinct customers, plus one when any row has no customer: customers 5, 5 and 7
      // with one null row give 3.
      var measure=type switch{"Net TL"=>"SUM(d.Net*d.GirisCikisKodu*-1)","Brüt TL"=>"SUM(d.Brut*d.GirisCikisKodu*-1)","Genel TL"=>"SUM(d.GenelTutar*d.GirisCikisKodu*-1)","Adet"=>"SUM(d.AnaMiktari*d.GirisCikisKodu*-1)","Koli"=>"SUM((d.AnaMiktari*d.GirisCikisKodu*-1)/(CASE WHEN m.Brm2Carpan=0 THEN 1 ELSE m.Brm2Carpan END))","Kg"=>"SUM(d.AnaMiktari*d.GirisCikisKodu*-1*m.Brm1NetKg)",_=>"COUNT(DISTINCT d.CariHesapId)+CASE WHEN COUNT(*)>COUNT(d.CariHesapId) THEN 1 ELSE 0 END"};
      // Nokta admits rows without a customer, reads only Turu 7, 8 and 9, and skips the sign and
      // consignment filters. @totals=1 drops the per-person filter. Otherwise customers match by
      // code, and sellers through every PlasiyerId of that code in the company.
      cmd.CommandText=access+$"SELECT {measure} FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId {(type=="Nokta"?"LEFT JOIN":"JOIN")} dbo.Cariler customer ON customer.CariId=d.CariHesapId WHERE {dScope} AND {mScope} AND {(type=="Nokta"?"((d.CariHesapId IS NULL OR d.CariHesapId=0) OR ("+cScope+"))":cScope)} AND {predicate} AND d.Tarih>=@from AND d.Tarih<=@to AND (@totals=1 OR {(filter.Customer?"customer.Kodu=@code":"d.PlasiyerId IN(SELECT PlasiyerId FROM dbo.Plasiyer WHERE SirketKodu=@company AND Kodu=@code)")}) AND d.Turu IN({(type=="Nokta"?"7,8,9":"8,3,7,9,18,13")})"+(type=="Nokta"?"":" AND d.GirisCikisKodu<>0 AND (d.EmanetSevkId=0 OR d.EmanetSevkId IS NULL)")+(context.CanHidden?"":" AND (d.GizliBelge=0 OR d.GizliBelge IS NULL)");
      // A null or DBNull sum reads as zero sales. The target comes from HEDEF_TOP for totals, from
      // the line otherwise, and is 0 for a person without a line.
      var value=await cmd.ExecuteScalarAsync(ct);var sales=value is DBNull or null?0:Convert.ToDecimal(value);var target=totals?N(h,"HEDEF_TOP"):line==null?0:N(line,"HEDEF");
      // Remaining and realized values follow BudgetRules; a commission is only computed for report output.
      var result=BudgetRules.TargetResult(target,sales);
      // The rate is null for table output and for totals, and 0 for a person without a line.
      decimal?commission=filter.Output=="report" && !totals ? line==null?0:N(line,"PRIMORAN") : null;
      // Table output uses TableRealized instead. The commission is computed only when a rate
      // exists, and the name comes from the listed person with the same code.
      items.Add(new(){{"id",items.Count+1},{"targetId",id},{"group",h["URUN_GRUP"]},{"code",totals?"Toplamlar":code},{"name",totals?"Toplamlar":people.FirstOrDefault(p=>Equals(p["code"],code))is{}pos?pos["name"]:null},{"type",type},{"target",target},{"sales",sales},{"remaining",result.Kalan},{"realized",filter.Output=="table"?BudgetRules.TableRealized(target,sales):result.Gerceklesen},{"commissionRate",commission},{"commission",commission.HasValue?BudgetRules.Commission(target,sales,commission.Value):null},{"from",h["TARIH_BAS"]},{"to",h["TARIH_BIT"]}});}}
    // The transaction is committed only after every header has been computed.
    await tx.CommitAsync(ct);return items;}finally{if(tx!=null)await tx.DisposeAsync();}}
}
