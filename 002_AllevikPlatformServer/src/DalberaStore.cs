/*
 * Stores one company's Dalbera connection parameters and imports Dalbera documents into ERP tables
 * in three steps. Preview resolves the document's customer, salesperson, project, existing record,
 * materials, warehouses and accounts inside a serializable transaction. It hashes that resolved
 * state into a stamp and returns it in a data-protected ticket that expires after two hours. Edit
 * may change only the record number of an order or invoice ticket. Execute reopens the ticket,
 * resolves the state again under a per-company application lock, and writes only if the stamp
 * still matches. Tickets, parameter versions and stamps are all tied to the user and company
 * scope, so any change to ERP rows, settings or access makes older tickets fail.
 */
using ExcelDataReader; using Microsoft.AspNetCore.DataProtection; using Microsoft.Data.SqlClient;
using System.Data; using System.Diagnostics; using System.Globalization;
using System.Security.Claims; using System.Security.Cryptography; using System.Text;
using System.Text.Json;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server; internal sealed class DalberaStore {
 /// <summary>
 /// When department is non-null, every ticket operation requires the options to name that same
 /// department. authorityVersion is embedded both in tickets and in the state stamp. allowHidden
 /// controls whether rows flagged GizliBelge may be read at all.
 /// </summary>
 SqlConnection connection; BankContext bank; int timeout; IDataProtector protector; bool allowHidden; string authorityVersion; string? department;
 public DalberaStore(SqlConnection db,BankContext context,int timeout,IDataProtector protector,bool allowHidden=false,string authorityVersion="",string? department=null) { connection=db; bank=context; this.timeout=timeout; this.protector=protector; this.allowHidden=allowHidden; this.authorityVersion=authorityVersion; this.department=department; }
 /// <summary>
 /// Binds protected versions and tickets to the user id, company id and company code, so a ticket
 /// issued for one user or company is rejected in any other scope.
 /// </summary>
 internal string Scope=>$"{bank.UserId}:{bank.CompanyId}:{bank.Company}";
 internal static string S(IReadOnlyDictionary<string,object?> row,string key)=>IntegrationRecordValues.S(row,key);
 internal static decimal N(IReadOnlyDictionary<string,object?> row,string key)=>IntegrationRecordValues.N(row,key);
 internal static string Hash(object value)=>IntegrationRecordValues.Hash(value);
 /// <summary>
 /// A tampered or foreign protected string surfaces as a CardRuleException asking the user to
 /// reopen, not as a raw crypto error.
 /// </summary>
 string Unprotect(string text) { try { return protector.Unprotect(text); } catch(CryptographicException) { throw new CardRuleException("Dalbera listesini veya bağlantı tanımını yeniden açın."); } }
 Task<List<Dictionary<string,object?>>> Rows(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,args);
 /// <summary>
 /// This enforces uniqueness. A query without TOP(1) that matches two rows throws instead of
 /// silently picking one. An empty result gives null.
 /// </summary>
 async Task<Dictionary<string,object?>?> One(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[] args) { var rows=await Rows(sql,tx,ct,args); if(rows.Count>1) throw new CardRuleException("Dalbera eşlemesi birden fazla ERP kaydıyla eşleşiyor."); return rows.SingleOrDefault(); }
 /// <summary>
 /// Runs the hidden-document check first, so unrestricted access still cannot read GizliBelge rows
 /// unless allowHidden is set. After that, an empty BolumKodu or YetkiKodu passes, and a non-empty
 /// one must be in the user's granted lists. For customers, the Turu type is also tested against
 /// the hidden types. A null row passes, and callers decide what missing means.
 /// </summary>
 void Demand(Dictionary<string,object?>? row,bool customer=false) { if(row==null) return; if(row.GetValueOrDefault("GizliBelge") is bool hidden&&hidden&&!allowHidden) throw new ErpAccessDeniedException(); if(bank.Access.Unrestricted) return; if((S(row,"BolumKodu")!=""&&!bank.Access.Departments.Contains(S(row,"BolumKodu")))||(S(row,"YetkiKodu")!=""&&!bank.Access.Codes.Contains(S(row,"YetkiKodu")))||(customer&&bank.Access.HiddenTypes.Contains((short)N(row,"Turu")))) throw new ErpAccessDeniedException(); }
 /// <summary>
 /// With allowBlank false, a blank code returns null without a query. This is what lets the
 /// fallback chains below skip empty sources. UPDLOCK and HOLDLOCK keep the matched row or key
 /// range locked until the transaction ends, so the state stamped here cannot change before commit.
 /// Ordering by the table's key makes TOP(1) deterministic when codes repeat. Cariler rows get the
 /// customer hidden-type check.
 /// </summary>
 async Task<Dictionary<string,object?>?> Code(string table,string field,string? code,SqlTransaction? tx,CancellationToken ct,bool allowBlank=false) { if(!allowBlank&&string.IsNullOrWhiteSpace(code)) return null; var key=table switch{"Cariler"=>"CariId","CariSube"=>"CariSubeId","Malzemeler"=>"MalzemeId","Plasiyer"=>"PlasiyerId","VisaPoslar"=>"PosId",_=>"ID"}; var row=await One($"SELECT TOP(1) * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{field}]=@code ORDER BY [{key}]",tx,ct,("@company",bank.Company),("@code",code)); Demand(row,table=="Cariler"); return row; }
 /// <summary>
 /// Reads the live column schema and validates the values before writing, telling validation
 /// whether id is zero. The writer's returned id is passed back to the caller.
 /// </summary>
 async Task<int> Write(string table,string key,int id,Dictionary<string,object?> values,SqlTransaction tx,CancellationToken ct) { SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,table,timeout,ct),values,id==0); return await SqlRecordWriter.Write(connection,tx,table,key,id,values,timeout,ct); }
 internal async Task<Dictionary<string,object?>?> Parameters(SqlTransaction? tx,CancellationToken ct) {
    var columns=await SqlRecordSchema.Read(connection,tx,"DalbeRaParametre",timeout,ct);
    // Refuses to run until the table has a SirketKodu column, because every query below scopes
    // parameters by company.
    if(!columns.Any(column=>S(column,"name")=="SirketKodu")) throw new CardRuleException("Onaylanan 043-DalberaCompany.sql şirket kapsamı kurulumu uygulanmalıdır.");
    return await One("SELECT * FROM dbo.DalbeRaParametre WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company",tx,ct,("@company",bank.Company));
 }
 /// <summary>
 /// Called without a transaction, so the lock hints in Parameters last only for that statement.
 /// </summary>
 internal async Task<object> OpenParameters(bool canCopyLegacy,CancellationToken ct) {
    var row=await Parameters(null,ct);
    // Shared legacy rows with an empty or null SirketKodu are offered for copying only to callers
    // allowed to copy, and only while this company has no row of its own.
    var legacy=canCopyLegacy&&row==null?await Rows("SELECT Id,Adi,ProjeKodu FROM dbo.DalbeRaParametre WHERE NULLIF(SirketKodu,N'') IS NULL ORDER BY Id",null,ct):new List<Dictionary<string,object?>>();
    // The version is the protected hash of scope and the current row, and SaveParameters compares
    // it again. The stored password is never returned: only hasPassword shows whether it is
    // non-empty.
    return new{version=protector.Protect(Hash(new{scope=Scope,row})),configured=row!=null,address=S(row??new(),"ServisAdresi"),user=S(row??new(),"KullaniciAdi"),hasPassword=S(row??new(),"Sifre")!="",project=S(row??new(),"ProjeKodu"),prefix=S(row??new(),"MuhasebeKoduOnEki"),depot=S(row??new(),"DepoKodu"),pos=S(row??new(),"BankaKodu"),salesperson=S(row??new(),"DistKodu"),cash=S(row??new(),"KategoriKodu"),copyable=legacy};
 }
 internal async Task SaveParameters(DalberaParameterSave input,bool canCopyLegacy,Func<CancellationToken,Task> reauthorize,CancellationToken ct) {
    // Every text field must be present, though empty strings are accepted. A null input or any
    // null field is rejected before a transaction starts.
    if(input==null||input.Version==null||input.Address==null||input.User==null||input.Project==null||input.Prefix==null||input.Depot==null||input.Pos==null||input.Salesperson==null||input.Cash==null) throw new ArgumentException("Dalbera bağlantı alanları geçersiz.");
    using var tx=connection.BeginTransaction(IsolationLevel.Serializable);
    var row=await Parameters(tx,ct);
    // Optimistic concurrency: the row is re-read under serializable locks and hashed the same way
    // as in OpenParameters. Any save by someone else in between changes the hash and rejects this
    // save.
    if(Unprotect(input.Version)!=Hash(new{scope=Scope,row})) throw new CardRuleException("Dalbera bağlantı tanımı değişti. Yeniden açın.");
    var values=new Dictionary<string,object?>{["SirketKodu"]=bank.Company,["ServisAdresi"]=input.Address,["KullaniciAdi"]=input.User,
       ["ProjeKodu"]=input.Project,["MuhasebeKoduOnEki"]=input.Prefix,["DepoKodu"]=input.Depot,["BankaKodu"]=input.Pos,
       ["DistKodu"]=input.Salesperson,["KategoriKodu"]=input.Cash};
    // Adi is set only when a row is created, so an existing row keeps its name.
    if(row==null) values["Adi"]="DalbeRa";
    if(input.CopyLegacyId>0) {
       // Copying is allowed only for permitted callers and only when the company has no row yet. A
       // copy can therefore never overwrite existing settings.
       if(!canCopyLegacy||row!=null) throw new ErpAccessDeniedException();
       var old=await One("SELECT * FROM dbo.DalbeRaParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND NULLIF(SirketKodu,N'') IS NULL",tx,ct,("@id",input.CopyLegacyId))??throw new CardRuleException("Eski ortak tanım bulunamadı.");
       // Legacy values overwrite the submitted ones key by key, including Sifre. Keys absent from
       // the old row keep the submitted values.
       foreach(var key in new[]{"ServisAdresi","KullaniciAdi","Sifre","ProjeKodu","MuhasebeKoduOnEki","DepoKodu","BankaKodu","DistKodu","KategoriKodu","Yil","FirmaKodu","ServisVersiyonu"}) if(old.ContainsKey(key)) values[key]=old[key];
    } else {
       // Only a new, non-empty, changed address is passed to DalberaClient.Address. Its return
       // value is not used here.
       if(input.Address!=""&&input.Address!=S(row,"ServisAdresi")) DalberaClient.Address(input.Address);
       // Password precedence: clearing wins, then a new password, and a new row gets an empty one.
       // Otherwise Sifre is left out of values, so the stored password stays.
       if(input.ClearPassword) values["Sifre"]="";
       else if(!string.IsNullOrEmpty(input.Password)) values["Sifre"]=input.Password;
       else if(row==null) values["Sifre"]="";
    }
    // A missing row gives id 0 to Write. An existing row passes its Id.
    var id=await Write("DalbeRaParametre","Id",(int)N(row??new(),"Id"),values,tx,ct);
    await ErpBusinessLog.Write(connection,tx,timeout,bank.Company,bank.UserId,bank.UserName,0,0,id,"Dalbera bağlantı tanımı",row==null,ct);
    // Runs before commit, so a failed reauthorization disposes the transaction uncommitted and the
    // save is rolled back.
    await reauthorize(ct);
    await tx.CommitAsync(ct);
 }
 /// <summary>
 /// The stamp covers the resolved rows, the parameters, the user's access and the authority
 /// version. Any change to one of these makes a stored ticket's State differ.
 /// </summary>
 string Stamp(DalberaState state,Dictionary<string,object?> parameters)=>Hash(new{state,parameters,access=bank.Access,authorityVersion});
 /// <summary>
 /// Matches one listed slip to the ERP cards and gives its row with a protected ticket for edit
 /// and execute. The listing's connection definition must still be the stored one.
 /// </summary>
 internal async Task<object> Preview(DalberaDocument d,DalberaOptions o,CancellationToken ct,string listedParameters) {
    DalberaRules.Validate(d);
    // A department-bound store rejects missing options or options for another department before
    // any database work.
    if(o==null||(department!=null&&o.Department!=department)) throw new ErpAccessDeniedException();
    using var tx=connection.BeginTransaction(IsolationLevel.Serializable);
    var p=await Parameters(tx,ct);
    // listedParameters must equal the hash of the current parameter row, so a preview built from
    // an outdated listing is refused.
    if(p==null||Hash(p)!=listedParameters) throw new CardRuleException("Dalbera bağlantı tanımı değişti. Yeniden listeleyin.");
    var state=await State(d,o,p,tx,ct);
    await tx.CommitAsync(ct);
    // The expiry is two hours from now in Unix seconds. The Guid nonce later becomes the audit
    // token that detects repeated executes of the same ticket.
    var snapshot=new DalberaSnapshot(d,o,Stamp(state,p),Scope,DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds(),authorityVersion,Guid.NewGuid().ToString("N"));
    // A collection (mode 2) needs no customer when the credit amount for its first item is not
    // positive. Every other missing customer shows as not found. An existing record takes priority
    // over both.
    var status=state.Existing!=null?"Kayıtlı":state.Customer==null&&(d.Mode!=2||DalberaRules.CreditAmount(d.Credit,d.First)>0)?"Cari bulunamadı":"Hazır";
    return new{document=protector.Protect(JsonSerializer.Serialize(snapshot)),mode=d.Mode,number=d.Number,reference=d.Reference,date=d.Date,customer=d.Customer,customerName=d.CustomerName,description=d.Description,recordNumber=DalberaRules.RecordNumber(d),customerFound=state.Customer!=null,salesFound=state.Sales!=null,status};
 }
 internal async Task<object> Edit(DalberaEdit input,Func<CancellationToken,Task> reauthorize,CancellationToken ct) {
    // Exactly zero or one change is accepted, and it must be the string recordNumber. With zero
    // changes, number stays null and ManualNumber is kept.
    if(input.Changes==null||input.Changes.Count>1||input.Changes.Any(change=>change.Key!="recordNumber"||change.Value.ValueKind!=JsonValueKind.String)) throw new ArgumentException("Yalnız kayıt numarası düzenlenebilir.");
    var number=input.Changes.TryGetValue("recordNumber",out var value)?value.GetString():null;
    if(number?.Length>50) throw new ArgumentException("Kayıt numarası en fazla 50 karakter olabilir.");
    DalberaSnapshot? snapshot;
    try { snapshot=JsonSerializer.Deserialize<DalberaSnapshot>(Unprotect(input.Ticket)); } catch(JsonException) { throw new CardRuleException("Dalbera listesini yeniden açın."); }
    // Besides scope, authority, expiry and department, mode 2 and higher are refused, so only
    // order and invoice numbers can be edited.
    if(snapshot==null||snapshot.Scope!=Scope||snapshot.AuthorityVersion!=authorityVersion||snapshot.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds()||snapshot.Document.Mode>=2||(department!=null&&snapshot.Options.Department!=department)) throw new CardRuleException("Dalbera numara önizlemesi değişti. Yeniden listeleyin.");
    using var tx=connection.BeginTransaction(IsolationLevel.Serializable);
    var p=await Parameters(tx,ct);
    var state=await State(snapshot.Document,snapshot.Options,p,tx,ct);
    // The document must still be unsaved, and its freshly resolved state must hash to the ticket's
    // stamp.
    if(state.Existing!=null||Stamp(state,p)!=snapshot.State) throw new CardRuleException("Belge zaten kayıtlı veya ERP eşlemeleri değişti. Yeniden listeleyin.");
    await reauthorize(ct);
    await tx.CommitAsync(ct);
    // The record-style with copy keeps State, Expiry and Nonce unchanged. An edit therefore does
    // not extend the two-hour window, and the edited ticket still matches the same audit token.
    var edited=snapshot with{Document=snapshot.Document with{ManualNumber=number??snapshot.Document.ManualNumber}};
    return new{document=protector.Protect(JsonSerializer.Serialize(edited)),recordNumber=DalberaRules.RecordNumber(edited.Document),ok=true};
 }
 internal async Task<object> Execute(DalberaExecute input,Dictionary<string,object?> company,Func<CancellationToken,Task> reauthorize,CancellationToken ct) {
    // Execute accepts all modes, including collections. Mode 2 and higher go to SaveCollection.
    if(string.IsNullOrWhiteSpace(input.Ticket)) throw new ArgumentException("Dalbera liste kaydı gereklidir.");
    DalberaSnapshot? snapshot;
    try { snapshot=JsonSerializer.Deserialize<DalberaSnapshot>(Unprotect(input.Ticket)); } catch(JsonException) { throw new CardRuleException("Dalbera listesini yeniden açın."); }
    if(snapshot==null||snapshot.Scope!=Scope||snapshot.AuthorityVersion!=authorityVersion||(department!=null&&snapshot.Options.Department!=department)||snapshot.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new CardRuleException("Dalbera listesi geçersiz veya süresi dolmuş.");
    var d=snapshot.Document; var o=snapshot.Options;
    DalberaRules.Validate(d);
    using var tx=connection.BeginTransaction(IsolationLevel.Serializable);
    // Takes an exclusive lock owned by the transaction and keyed by company, waiting up to 15
    // seconds. This serializes all Dalbera imports for one company, and commit or rollback
    // releases it. A negative result means the wait timed out or failed.
    using(var guard=new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;SELECT @r;",connection,tx)) {
       guard.Parameters.AddWithValue("@key","Web App:Dalbera:"+bank.Company);
       if(Convert.ToInt32(await guard.ExecuteScalarAsync(ct))<0) throw new CardRuleException("Başka bir Dalbera aktarımı sürüyor. Yeniden deneyin.");
    }
    var p=await Parameters(tx,ct);
    var state=await State(d,o,p,tx,ct);
    // Tickets without a nonce fall back to a hash of the ticket text, so each distinct ticket
    // still gets its own token.
    var auditToken="Dalbera:"+(string.IsNullOrEmpty(snapshot.Nonce)?Hash(input.Ticket):snapshot.Nonce);
    // Maps the mode to the log module number, which the duplicate check and the final log entry
    // must share.
    var module=d.Mode>=2?15:d.Mode==0?5:3;
    // An earlier log entry from this user, module and token means this ticket was already
    // executed. The call commits and reports skipped. It runs before the stamp check, because a
    // completed import changes Existing and would otherwise show up as a stale-ticket error.
    if(await One("SELECT TOP(1) KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND Header LIKE N'Web App%' AND ModuleNo=@module AND ProgramNo=0 AND CHARINDEX(@token,Details)>0 ORDER BY Tarih DESC",tx,ct,("@company",bank.Company),("@user",bank.UserId),("@token",auditToken),("@module",module))!=null) { await reauthorize(ct); await tx.CommitAsync(ct); return new{ok=true,skipped=true,message="Bu onay daha önce işlendi; tekrar kaydedilmedi."}; }
    // The same applies when the document already exists from another source: it is skipped, not
    // failed.
    if(state.Existing!=null) { await reauthorize(ct); await tx.CommitAsync(ct); return new{ok=true,skipped=true,message=d.Number+" · Zaten kayıtlı; tekrar aktarılmadı."}; }
    // Only now must the stamp match. A stale ticket for an unsaved document is rejected here.
    if(snapshot.State!=Stamp(state,p)) throw new CardRuleException("Dalbera belgesi, ERP eşlemeleri veya ayarlar değişti. Yeniden listeleyin.");
    // Applies the same customer rule as Preview's status, so a document shown as ready passes this
    // check.
    if(state.Customer==null&&(d.Mode!=2||DalberaRules.CreditAmount(d.Credit,d.First)>0)) throw new CardRuleException("Cari kodu bulunamadı: "+d.Customer);
    if(state.Sales==null) throw new CardRuleException("Satış Tems(Plasiyer) bulunamadı.");
    int id;
    if(d.Mode>=2) id=await SaveCollection(d,o,state,p,tx,ct);
    else {
       // A project is required only when the parameters name a project code.
       if(S(p,"ProjeKodu")!=""&&state.Project==null) throw new CardRuleException("Proje kodu bulunamadı.");
       var lines=new List<SimpleInvoiceResolvedLine>();
       for(int n=0;n<d.Order.Items.Count;n++) {
          var line=d.Order.Items[n];
          // State builds one material and one warehouse entry per order item, in order, so index n
          // lines up with d.Order.Items.
          var material=state.Materials[n]??throw new CardRuleException("Malzeme bulunamadı: "+line.ProductCode+" "+line.ProductName);
          var warehouse=state.Warehouses[n]??throw new CardRuleException("Ambar bulunamadı: "+line.WarehouseCode);
          var units=(Dictionary<string,object?>)DalberaRules.MaterialUnits(material);
          var unit=DalberaRules.Unit(units,line,d.Mode==1);
          // Only invoices (mode 1) require a positive quantity after unit conversion.
          if(d.Mode==1&&unit.Quantity<=0) throw new ArgumentException("Miktar geçersiz: "+line.ProductCode);
          // The row description is used when present. Otherwise the product name is used, or an
          // empty string.
          lines.Add(new SimpleInvoiceResolvedLine(new SimpleImportedInvoiceLine(unit.Quantity,unit.Name,unit.Price,line.VAT,DalberaRules.Discounts(line),0m,0m,0m,!string.IsNullOrWhiteSpace(line.RowDescription)?line.RowDescription:line.ProductName??"",0m,"","",0,null),units,warehouse));
       }
       var writeContext=new SimpleInvoiceWriteContext(bank.Company,bank.UserId,bank.UserName,bank.UserName,o.Department);
       if(d.Mode==0) {
          // By default the due date is the order's due date, or else the document date.
          var due=d.Order.DueDate??d.Date; bool planned=false; int days=0;
          // Each material with a payment code sets planned. Its day count is the matched payment
          // type's Gun, else the code parsed as an integer, else 0. The largest count wins.
          // Example: codes "30" (no payment row) and "P1" (Gun 45) give 45 days.
          for(int n=0;n<state.Materials.Count;n++) { var code=S(state.Materials[n],"OdemeKodu").Trim(); if(code=="") continue; planned=true; days=Math.Max(days,state.Payments[n]?.GetValueOrDefault("Gun") is object raw?Convert.ToInt32(raw):(int.TryParse(code,out var parsed)?parsed:0)); }
          // When any line has a payment plan, the due date becomes the document date (time
          // dropped) plus the largest day count, replacing the order due date.
          if(planned) due=d.Date.Date.AddDays(days);
          id=await new ErpSimpleOrderWriter(connection,writeContext,timeout).Write(new SimpleOrderDocument(d.ManualNumber,d.Number,d.Reference,d.Date,due,d.Description,lines.Select((l,n)=>new SimpleOrderLine(l,S(state.Materials[n],"OdemeKodu"))).ToArray(),(int)N(state.Sales,"PlasiyerId"),(int)N(state.Branch,"CariSubeId"),"Dalbera sipariş aktarımı"),state.Customer,company,tx,ct);
       } else {
          var document=new SimpleInvoiceDocument(DalberaRules.RecordNumber(d),d.Number,d.Date,d.Order.DueDate??d.Date,d.Description,1,decimal.One,lines.ToArray(),"Dalbera fatura aktarımı",8,0,(int)N(state.Sales,"PlasiyerId"),0,false,(int)N(state.Branch,"CariSubeId"),false,true);
          // Passes the last line's warehouse to the writer. The writer's result is read as JSON
          // only to extract its id property.
          var result=JsonSerializer.SerializeToElement<object>(await new ErpSimpleSalesInvoiceWriter(connection,writeContext,timeout).Write(document,state.Customer,lines[lines.Count-1].Warehouse,company,tx,ct));
          id=result.GetProperty("id").GetInt32();
          // Always stores the reference in Ozelkod. Efatura and Earsivfatura are set only for an
          // e-invoice flag or a non-empty DocumentNo, with the e-invoice flag taking priority.
          var flags=new Dictionary<string,object?>{["Ozelkod"]=d.Reference};
          if(d.Order.IsEInvoice) { flags["Efatura"]=true; flags["Earsivfatura"]=false; }
          else if(!string.IsNullOrWhiteSpace(d.Order.DocumentNo)) { flags["Efatura"]=false; flags["Earsivfatura"]=true; }
          await Write("Belgeler","BelgeId",id,flags,tx,ct);
       }
    }
    // Reads the saved total and number back from the table the mode wrote to. Mode 3 is read from
    // the collection table, like mode 2.
    var saved=await One(d.Mode==0?"SELECT GenelToplam total,No number FROM dbo.Siparisler WHERE SiparisId=@id":d.Mode==1?"SELECT GenelToplam total,No number FROM dbo.Belgeler WHERE BelgeId=@id":"SELECT TOPLAM total,FISNO number FROM dbo.ST_TABLO_TAHSILATFIS WHERE ID=@id",tx,ct,("@id",id));
    // The log entry carries the audit token, which a later Execute of the same ticket finds and
    // skips.
    await ErpBusinessLog.Write(connection,tx,timeout,bank.Company,bank.UserId,bank.UserName,module,0,id,"Dalbera aktarımı",true,ct,false,null,auditToken);
    await reauthorize(ct);
    await tx.CommitAsync(ct);
    // The total is formatted with invariant culture. For card collections, an extra note is added
    // when any resolved account has an empty Kodu.
    return new{ok=true,id,total=N(saved,"total").ToString(CultureInfo.InvariantCulture),number=S(saved,"number"),message=d.Number+" · Aktarıldı."+(d.Mode==2&&state.Accounts.Any(a=>S(a,"Kodu")=="")?" POS kodu boş olan kalem var; ön tanımlı POS veya Satış Tems(Plasiyer) kartını kontrol edin.":"")};
 }
 /// <summary>
 /// The document date must be open in all five modules. Null items are skipped here just as in
 /// State, so n stays aligned with CollectionCustomers and Accounts. Non-positive items are skipped
 /// but still advance n. A missing due date falls back to the actual date; a DateTime.MinValue date
 /// falls back to the document date. Texts are cut to 49 characters. Cash requires a positive
 /// amount and a drawer code from the first account. Without a header customer, the slip is
 /// booked to the first collected item's customer.
 /// </summary>
 async Task<int> SaveCollection(DalberaDocument d,DalberaOptions o,DalberaState state,Dictionary<string,object?> parameters,SqlTransaction tx,CancellationToken ct){foreach(var module in new[]{15,4,6,8,7})await ErpDocumentDateLock.Demand(connection,tx,bank.Company,module,d.Date.Date,"Dalbera tahsilatı",timeout,ct);var credit=new List<Dictionary<string,object?>>();decimal total=0;var payer=state.Customer;if(d.Mode==2){int n=0;foreach(var item in d.Credit!.Items.Where(i=>i!=null)){var customer=state.CollectionCustomers[n];var account=state.Accounts[n++];var amount=DalberaRules.CreditAmount(d.Credit,item);if(amount<=0)continue;if(customer==null)throw new CardRuleException("Tahsilat kaleminin cari kodu bulunamadı: "+DalberaRules.First(item.CurrentAccountERPCode,item.CurrentAccountCustomCode4,item.CurrentAccountCode));payer??=customer;var due=item.DueDate??item.ActualDate;if(due==DateTime.MinValue)due=d.Date.Date;var account_code=S(account,"Kodu");credit.Add(new(){["TUR"]="Kredi Kartı Tahsilat",["TURKOD"]="2",["VADE"]=due,["TUTAR"]=amount,["ODEMEYER"]="",["BANKA"]=DalberaRules.Left(item.PaymentPlanName,49),["BANKAKOD"]=DalberaRules.Left(item.PaymentPlanCode,49),["HESAPNO"]=DalberaRules.Left(account_code,49),["SERINO"]=DalberaRules.Left(item.ReceiptNumber,49),["SENETNO"]=DalberaRules.Left(item.ReceiptNumber,49),["NETSISFISNO"]=d.Reference,["SENEDEIST"]=0,["VISAONAYKODU"]=DalberaRules.Left(item.ReceiptNumber,49),["VISAPOSKODU"]=DalberaRules.Left(account_code,50)});total+=amount;}}else{var cash=d.Cash!;var amount=DalberaRules.CashAmount(cash);if(amount<=0)throw new ArgumentException("Nakit tahsilat tutarı sıfır veya negatif.");var drawer=S(state.Accounts.FirstOrDefault() ?? new(),"KasaKodu");if(drawer=="")throw new CardRuleException("Kasa kodu boş. Ön tanımlı kasa girin veya Satış Tems(Plasiyer) kartına kasa bağlayın.");total=amount;credit.Add(new(){["TUR"]="Nakit Tahsilat",["TURKOD"]="1",["VADE"]=d.Date.Date,["TUTAR"]=amount,["ODEMEYER"]="",["BANKA"]=DalberaRules.Left(cash.SafeDepositName,49),["BANKAKOD"]=DalberaRules.Left(cash.SafeDepositCode,49),["HESAPNO"]=DalberaRules.Left(drawer,49),["SERINO"]=DalberaRules.Left(cash.ReceiptNumber,49),["SENETNO"]=DalberaRules.Left(cash.ReceiptNumber,49),["NETSISFISNO"]=d.Reference,["SENEDEIST"]=0,["VISAONAYKODU"]=""});}
 // Reached in mode 2 when every item is null or has a non-positive amount. The cash path always
 // adds exactly one entry.
 if(credit.Count==0)throw new ArgumentException("Aktarılacak pozitif tahsilat kalemi bulunamadı.");
 // CARIKOD falls back to the raw header code when no payer was resolved. The receipt number comes
 // from the first credit item in mode 2. In cash mode it is the cash receipt, or the document
 // number when that is blank.
 var master=new Dictionary<string,object?>{["KONUMLONG"]=decimal.Zero,["ACIKLAMA"]=DalberaRules.Left(DalberaRules.Join(d.Description,d.CustomerName),499),["AKTARIMZAMAN"]=OrderImportService.Now,["TARIH"]=d.Date.Date,["STKOD"]=DalberaRules.Left(S(state.Sales!,"Kodu"),50),["SUBEKODU"]=0,["CARIKOD"]=payer is null?d.Customer:S(payer,"Kodu"),["CariZiyaretId"]=0,["MAKBUZNO"]=DalberaRules.Left(d.Mode==2?d.First?.ReceiptNumber:string.IsNullOrWhiteSpace(d.Cash?.ReceiptNumber)?d.Number:d.Cash!.ReceiptNumber,49),["DURUMU"]=1,["FISNO"]=DalberaRules.Left(d.Number,50),["DigerReferansKodu"]=d.Reference,["TOPLAM"]=total,["PROJEKODU"]=S(parameters,"ProjeKodu")};return await ErpMobileCollectionWriter.Write(connection,tx,bank.Company,master,credit,timeout,ct);}
 /// <summary>
 /// Falls back to a branch code when no customer code matches, then loads the branch's owning
 /// customer by CariId. Both get the customer access check, and a branch whose owner is missing is
 /// denied. When neither code matches, both customer and branch are null.
 /// </summary>
 async Task<(Dictionary<string,object?>customer, Dictionary<string,object?>?branch)> Customer(string code,SqlTransaction? tx,CancellationToken ct){var customer=await Code("Cariler","Kodu",code,tx,ct);Dictionary<string,object?>? branch=null;if(customer==null){branch=await Code("CariSube","Kodu",code,tx,ct);if(branch!=null){customer=await One("SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",tx,ct,("@company",bank.Company),("@id",N(branch,"CariId")));Demand(customer,true);if(customer==null)throw new ErpAccessDeniedException();}}return(customer,branch);}
 /// <summary>
 /// Orders and invoices make one lookup, with allowBlank set so a blank code is still queried.
 /// Collections try, in order: custom staff code, ERP staff code, user email, user mapping code,
 /// then the parameter DistKodu. Blank values are skipped and the first match wins.
 /// </summary>
 async Task<Dictionary<string,object?>?> Sales(DalberaDocument d,Dictionary<string,object?> p,SqlTransaction? tx,CancellationToken ct)=>d.Mode<2?await Code("Plasiyer","Kodu",!string.IsNullOrWhiteSpace(d.StaffCustom)?d.StaffCustom:d.StaffErp,tx,ct,true):await Code("Plasiyer","Kodu",d.StaffCustom.Trim(),tx,ct,false)??await Code("Plasiyer","Kodu",d.StaffErp.Trim(),tx,ct,false)??await Code("Plasiyer","Email",d.StaffUser.Trim(),tx,ct,false)??await Code("Plasiyer","EslemeKodu",d.StaffUser.Trim(),tx,ct,false)??await Code("Plasiyer","Kodu",S(p,"DistKodu").Trim(),tx,ct,false);
 async Task<Dictionary<string,object?>?> Account(DalberaDocument d,DalberaOptions o,Dictionary<string,object?>? sales,Dictionary<string,object?> p,DalbeRaCurrAccItem? item,SqlTransaction? tx,CancellationToken ct){ async Task<Dictionary<string,object?>?> C(string t,string f,string v){ v=v.Trim(); if(v=="") return null; return await Code(t,f,v,tx,ct)??new Dictionary<string,object?>{[f]=v}; } if(d.Mode==3){var code=o.DefaultCash?S(sales,"OnTanimliKasa"):"";return code!=""?await C("KasaKartlari","KasaKodu",code):await Code("KasaKartlari","KasaKodu",(d.Cash?.SafeDepositERPCode??"").Trim(),tx,ct,false)??await Code("KasaKartlari","KasaKodu",(d.Cash?.SafeDepositCode??"").Trim(),tx,ct,false)??await C("KasaKartlari","KasaKodu",S(p,"KategoriKodu"));}if(d.Mode!=2)return null;var valueCode=o.DefaultPos?S(sales,"OnTanimliPos"):"";return valueCode!=""?await C("VisaPoslar","Kodu",valueCode):await Code("VisaPoslar","Kodu",(item?.PaymentPlanCode??"").Trim(),tx,ct,false)??await Code("VisaPoslar","Adi",(item?.PaymentPlanName??"").Trim(),tx,ct,false)??await C("VisaPoslar","Kodu",S(p,"BankaKodu"));}
 /// <summary>
 /// Every lookup runs inside the caller's serializable transaction, so Preview, Edit and Execute
 /// stamp the same locked rows. Projects are resolved only for orders and invoices.
 /// </summary>
 internal async Task<DalberaState> State(DalberaDocument d,DalberaOptions o,Dictionary<string,object?> p,SqlTransaction tx,CancellationToken ct) { var (customer,branch)=await Customer(d.Customer,tx,ct); var sales=await Sales(d,p,tx,ct); var project=d.Mode<2?await Code("ProjeKodlari","Kodu",S(p,"ProjeKodu"),tx,ct):null; Dictionary<string,object?>? ex=null;
      // Finds an earlier order with the same BelgeNo, where a null number matches a null BelgeNo.
      // Invoices check DocumentNo first, then Number, against either No or BelgeNo. Collections
      // match on the reference, and an existing collection must point to a customer this user may
      // see.
      if(d.Mode==0) ex=await One("SELECT TOP(1) * FROM dbo.Siparisler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=2 AND (BelgeNo=@number OR (@number IS NULL AND BelgeNo IS NULL)) ORDER BY SiparisId",tx,ct,("@company",bank.Company),("@number",d.Number));
      else if(d.Mode==1) { foreach(var number in new[]{d.Order.DocumentNo,d.Number}.Where(n=>!string.IsNullOrWhiteSpace(n)).Select(n=>n!.Trim())) { ex=await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=8 AND (No=@number OR BelgeNo=@number) ORDER BY BelgeId",tx,ct,("@company",bank.Company),("@number",number)); if(ex!=null) break; } }
      else { await MobileCollectionCompany.Demand(connection,tx,timeout,ct); ex=await One("SELECT TOP(1) f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND "+MobileCollectionCompany.Predicate("f","@company","dbo."),tx,ct,("@company",bank.Company),("@reference",d.Reference)); await MobileCollectionCompany.DemandKnownReference(connection,tx,d.Reference,timeout,ct,null); if(ex!=null&&await Code("Cariler","Kodu",S(ex,"CARIKOD"),tx,ct,false)==null) throw new ErpAccessDeniedException(); }
      // For orders and invoices, the customer of an existing record is checked too, including its
      // hidden type. A customer id with no visible row is denied.
      Demand(ex); if(ex!=null&&d.Mode<2&&N(ex,"CariId")>0) { var e=await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",tx,ct,("@company",bank.Company),("@id",N(ex,"CariId")))??throw new ErpAccessDeniedException(); Demand(e,true); }
      var materials=new List<Dictionary<string,object?>?>(); var warehouses=new List<Dictionary<string,object?>?>(); var payments=new List<Dictionary<string,object?>?>();
      // A null order line is rejected with code 502. Materials are tried by ERP code, manufacturer
      // code, product code, then e-commerce barcode, and the first match wins.
      foreach(var line in d.Order?.Items??[]) { if(line==null) throw new CardRuleException("Dalbera servisinde boş malzeme satırı var.",502); materials.Add(await Code("Malzemeler","Kodu",line.ProductERPCode??"",tx,ct,false)??await Code("Malzemeler","UreticiKodu",line.ProductCode??"",tx,ct,false)??await Code("Malzemeler","Kodu",line.ProductCode??"",tx,ct,false)??await Code("Malzemeler","EticaretBarkod1",line.ProductCustomCode2??"",tx,ct,false));
         // Warehouses fall back from the integration code to the warehouse code, then to the
         // parameter DepoKodu.
         warehouses.Add(await Code("MalzemeAmbarlari","EntegrasyonKodu",line.WarehouseERPCode??"",tx,ct,false)??await Code("MalzemeAmbarlari","AmbarKodu",line.WarehouseCode??"",tx,ct,false)??await Code("MalzemeAmbarlari","AmbarKodu",S(p,"DepoKodu"),tx,ct,false));
         // Payment types are looked up only for orders, from the material's OdemeKodu. Other modes
         // add null to keep the lists aligned.
         payments.Add(d.Mode==0?await Code("OdemeTipleri","OdemeKodu",S(materials.Last(),"OdemeKodu").Trim(),tx,ct,false):null); }
      var collectionCustomers=new List<Dictionary<string,object?>?>(); var accounts=new List<Dictionary<string,object?>?>();
      // Null credit items are skipped, and SaveCollection skips them the same way. Each non-null
      // item gets one customer entry and one account entry at the same index.
      if(d.Mode==2) foreach(var item in d.Credit?.Items??[]){if(item==null)continue;collectionCustomers.Add((await Customer(DalberaRules.First(item.CurrentAccountERPCode,item.CurrentAccountCustomCode4,item.CurrentAccountCode),tx,ct)).customer);accounts.Add(await Account(d,o,sales,p,item,tx,ct));}
      else if(d.Mode==3){collectionCustomers.Add(customer);accounts.Add(await Account(d,o,sales,p,null,tx,ct));}
      // For modes other than 2 and 3, the customer and account lists stay empty.
      return new(customer,branch,sales,project,ex,materials,warehouses,payments,collectionCustomers,accounts);
 }
}
