/*
 * Imports Maya invoices and collection receipts into ERP tables, and keeps each company's Maya
 * connection parameters. Preview resolves every ERP record a document needs inside a serializable
 * transaction, then rolls it back. It hashes the resolved state and returns it in a data-protected
 * ticket that expires after two hours. Edit decodes that ticket, applies the field changes and
 * previews again. Execute takes an application lock on the ticket nonce, checks the log for an
 * earlier run, resolves and hashes the state again, and writes only when the hash still matches.
 * Every method shares the injected connection, import context, timeout and protector, and each
 * opens its own transaction.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
namespace Allevik.Platform.Server;
/// <summary>
/// Holds no transaction of its own. The connection must already be open, because its methods call
/// BeginTransaction on it directly.
/// </summary>
internal sealed class MayaStore(SqlConnection db, IntegrationImportContext context, int timeout, IDataProtector protector) {
private readonly SqlConnection connection=db;private readonly IntegrationImportContext importContext=context;private readonly int commandTimeout=timeout;private readonly IDataProtector dataProtector=protector;
internal string Scope=>importContext.Scope;
/// <summary>
/// Passing null for tx runs the query outside any transaction, with the stored command timeout.
/// </summary>
private Task<List<Dictionary<string, object?>>> Rows(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[]args)=>SqlRowReader.Read(connection,tx,sql,commandTimeout,ct,args);
/// <summary>
/// A null row, a missing key or a null value all give "", so callers test for absence by comparing
/// with "".
/// </summary>
internal static string S(Dictionary<string, object?>?row,string key)=>Convert.ToString(row?.GetValueOrDefault(key),System.Globalization.CultureInfo.InvariantCulture)??"";
/// <summary>
/// A null row, a missing key or a null value give 0. Any other value goes through
/// Convert.ToDecimal, which throws on non-numeric content.
/// </summary>
private static decimal N(Dictionary<string, object?>?row,string key){var a=row?.GetValueOrDefault(key);return a==null?0:Convert.ToDecimal(a);}
/// <summary>
/// Serializes the value to JSON, takes its SHA-256 digest and returns 64 uppercase hex characters.
/// Two hashes match only when every serialized property and value is the same.
/// </summary>
private static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
/// <summary>
/// Does nothing for a null row or for unrestricted access. Otherwise a non-empty BolumKodu must be
/// in Departments and a non-empty YetkiKodu must be in Codes; blank columns pass. With customer
/// set, Turu cast to short must not be in HiddenTypes. For example, BolumKodu "" and YetkiKodu "X"
/// with "X" missing from Codes is denied.
/// </summary>
private void Demand(Dictionary<string, object?>?row,bool customer=false){if(row==null||importContext.Access.Unrestricted)return;if((S(row,"BolumKodu")!=""&&!importContext.Access.Departments.Contains(S(row,"BolumKodu")))||(S(row,"YetkiKodu")!=""&&!importContext.Access.Codes.Contains(S(row,"YetkiKodu")))||(customer&&importContext.Access.HiddenTypes.Contains((short)N(row,"Turu"))))throw new ErpAccessDeniedException();}
/// <summary>
/// Returns null for no rows and the row for exactly one, and throws for more than one. Queries
/// using TOP(2) therefore still trigger the duplicate check while reading at most two rows.
/// </summary>
private async Task<Dictionary<string, object?>?> One(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[]args){var x=await Rows(sql,tx,ct,args);if(x.Count>1)throw new CardRuleException("Maya eşlemesi birden fazla ERP kaydıyla eşleşiyor.");return x.SingleOrDefault();}
/// <summary>
/// Matches the company plus one column, and a null code matches a null column. Table and column
/// names are put into the SQL text, and every caller in this class passes literal names. UPDLOCK
/// with HOLDLOCK keeps the matched row, or the empty range, locked until the transaction ends.
/// Cariler rows get the customer check.
/// </summary>
private async Task<Dictionary<string, object?>?> Code(string table,string field,string?code,SqlTransaction tx,CancellationToken ct){var row=await One($"SELECT TOP(2) * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ([{field}]=@code OR (@code IS NULL AND [{field}] IS NULL))",tx,ct,("@company",importContext.Company),("@code",code));Demand(row,table=="Cariler");return row;}
/// <summary>
/// Refuses to run until both SirketKodu and HttpSifre columns exist, so rows without a company are
/// never used as a fallback. It then returns the company's row or null; two rows throw through One.
/// </summary>
internal async Task<Dictionary<string, object?>?> Parameters(SqlTransaction? tx,CancellationToken ct){var ready=await Rows("SELECT CASE WHEN COL_LENGTH(N'dbo.EntegrasyonMayaParametre',N'SirketKodu') IS NULL OR COL_LENGTH(N'dbo.EntegrasyonMayaParametre',N'HttpSifre') IS NULL THEN 0 ELSE 1 END ready",tx,ct);if(Convert.ToInt32(ready.Single()["ready"])!=1)throw new CardRuleException("Onaylı041-MayaCompany.sql kurulumu gerekli; eski ortak tanım otomatik atanmaz.");return await One("SELECT * FROM dbo.EntegrasyonMayaParametre WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company",tx,ct,("@company",importContext.Company));}
/// <summary>
/// A token that fails to unprotect raises CryptographicException, which is caught and leads to the
/// same rule error as a mismatch. A token from OpenParameters therefore stays valid only while the
/// scope and the stored row are unchanged.
/// </summary>
internal void ParametersVersion(string version,Dictionary<string, object?>?row){try{if(dataProtector.Unprotect(version)==Hash(new{Scope,row}))return;}catch(CryptographicException){}throw new CardRuleException("Maya bağlantı tanımı değişti. Yeniden açın.");}
/// <summary>
/// Reads without a transaction. Rows whose SirketKodu is null or empty are listed only for an admin
/// whose company has no row yet. The key and password are returned only as configured flags, never
/// as values.
/// </summary>
internal async Task<object> OpenParameters(bool admin,CancellationToken ct){var row=await Parameters(null,ct);var legacy=admin&&row==null?await Rows("SELECT Id,ProjeKodu,OndegerAmbarKodu FROM dbo.EntegrasyonMayaParametre WHERE NULLIF(SirketKodu,N'') IS NULL ORDER BY Id",null,ct):new List<Dictionary<string,object?>>();return new{version=dataProtector.Protect(Hash(new{Scope,row})),address=S(row,"ServisAdresi"),project=S(row,"ProjeKodu"),prefix=S(row,"MuhasebeKoduOnEki"),depot=S(row,"OndegerAmbarKodu"),httpUser=S(row,"HttpKullaniciAdi"),apiKeyConfigured=S(row,"IwKeyCode")!="",httpPasswordConfigured=S(row,"HttpSifre")!="",legacy};}
/// <summary>
/// Every string input must be non-null, but empty strings pass. Inside one serializable transaction
/// it reads the row again and checks the version, so a concurrent save makes this one fail. A
/// CopyLegacyId is allowed only for an admin with no existing row, and it overwrites seven columns,
/// including the key and password, from the legacy row. Otherwise ClearKey wins over a new key.
/// With neither, the key column stays out of values, unless no row exists, in which case it is set
/// to "". The password follows the same rule. A new row's Id reads as 0. Reauthorize runs before
/// commit, so a failing check leaves the transaction uncommitted.
/// </summary>
internal async Task<object> SaveParameters(MayaParameterSave input,bool admin,Func<CancellationToken,Task> reauthorize,CancellationToken ct){if(input==null||input.Version==null||input.Address==null||input.Project==null||input.Prefix==null||input.Depot==null||input.HttpUser==null)throw new ArgumentException("Maya bağlantı alanları geçersiz.");using var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);var row=await Parameters(tx,ct);ParametersVersion(input.Version,row);var values=new Dictionary<string,object?>{{"SirketKodu",importContext.Company},{"ServisAdresi",input.Address},{"ProjeKodu",input.Project},{"MuhasebeKoduOnEki",input.Prefix},{"OndegerAmbarKodu",input.Depot},{"HttpKullaniciAdi",input.HttpUser}};if(input.CopyLegacyId>0){if(!admin||row!=null)throw new ErpAccessDeniedException();var e=await One("SELECT * FROM dbo.EntegrasyonMayaParametre WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND NULLIF(SirketKodu,N'') IS NULL",tx,ct,("@id",input.CopyLegacyId))??throw new ArgumentException("Eski ortak tanım bulunamadı.");foreach(string f in new[]{"ServisAdresi","IwKeyCode","ProjeKodu","MuhasebeKoduOnEki","OndegerAmbarKodu","HttpKullaniciAdi","HttpSifre"})values[f]=S(e,f);}else{if(input.Address!=S(row,"ServisAdresi")&&input.Address!=""){MayaClient.Address(input.Address);}if(input.ClearKey)values["IwKeyCode"]="";else if(!string.IsNullOrEmpty(input.ApiKey))values["IwKeyCode"]=input.ApiKey;else if(row==null)values["IwKeyCode"]="";if(input.ClearPassword)values["HttpSifre"]="";else if(!string.IsNullOrEmpty(input.HttpPassword))values["HttpSifre"]=input.HttpPassword;else if(row==null)values["HttpSifre"]="";}var schema=await SqlRecordSchema.Read(connection,tx,"EntegrasyonMayaParametre",commandTimeout,ct);SqlRecordSchema.Validate(schema,values,row==null);int id=await SqlRecordWriter.Write(connection,tx,"EntegrasyonMayaParametre","Id",(int)N(row,"Id"),values,commandTimeout,ct);await ErpBusinessLog.Write(connection,tx,commandTimeout,importContext.Company,importContext.UserId,importContext.UserName,0,0,id,"Maya bağlantı tanımı",row==null,ct);await reauthorize(ct);await tx.CommitAsync(ct);return new{id};}
internal async Task<object> Edit(MayaEdit input,Dictionary<string, object?> company,CancellationToken ct){var ticket=Ticket(input.Ticket);if(ticket.Scope!=Scope||ticket.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds())throw new CardRuleException("Maya belgesi veya oturum değişti. Yeniden listeleyin.");var d=ticket.Document;if(input.Changes==null||input.Changes.Count>20||input.Line<0||input.Line>d.Lines.Length||(input.Line>0&&d.Collection))throw new ArgumentException("Maya düzenleme alanları veya kalem seçimi geçersiz.");foreach(var pair in input.Changes){var(field,value)=pair;string Text()=>value.ValueKind==JsonValueKind.String&&value.GetString()!.Length<=1000?value.GetString()!:throw new ArgumentException("Maya metin alanı geçersiz: "+field);DateTime Date(){if(value.ValueKind!=JsonValueKind.String||!DateTime.TryParse(value.GetString(),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var x))throw new ArgumentException("Geçerli bir tarih girin: "+field);return DateTime.SpecifyKind(x,DateTimeKind.Unspecified);}decimal Amount(){try{return value.ValueKind==JsonValueKind.Number?value.GetDecimal():decimal.Parse(value.GetString()!,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture);}catch(Exception e)when(e is FormatException or InvalidOperationException or OverflowException){throw new ArgumentException("Geçerli bir tutar girin.");}}if(!d.Collection&&input.Line==0&&field is not("number" or "sourceNumber"))throw new ArgumentException("Bu fatura alanı kaynak kaydından değiştirilmez.");if(input.Line>0){var lines=d.Lines.ToArray();var line=lines[input.Line-1];MayaLine updated=field switch{
"code"=>MayaImport.EditLine(line,Text(),null,null,null,null,null,null,d.Mode==1),
"name"=>MayaImport.EditLine(line,null,Text(),null,null,null,null,null,d.Mode==1),
"quantity"=>MayaImport.EditLine(line,null,null,Amount(),null,null,null,null,d.Mode==1),
"price"=>MayaImport.EditLine(line,null,null,null,Amount(),null,null,null,d.Mode==1),
"vat"=>MayaImport.EditLine(line,null,null,null,null,Amount(),null,null,d.Mode==1),
"discountAmount"=>MayaImport.EditLine(line,null,null,null,null,null,Amount(),null,d.Mode==1),
"warehouse"=>MayaImport.EditLine(line,null,null,null,null,null,null,Text(),d.Mode==1),
_=>throw new ArgumentException("Bu kalem alanı kaynak aktarımda değiştirilmez.")};
// Each switch arm calls Text, Date, Amount or s only when it matches. sourceNumber stores "Maya"
// followed by the text as ReferenceOverride, and for collections it also replaces Number. typeCode
// accepts a JSON integer or an invariant integer string.
lines[input.Line-1]=updated;d=d with{Lines=lines};}else d=field switch{
"sourceNumber"=>d with{ReferenceOverride="Maya"+Text(),Number=d.Collection?Text():d.Number},
"number"=>d with{Number=Text()},"documentNumber"=>d with{DocumentNumber=Text()},
"recordCustomerCode"=>d with{RecordCustomerCode=Text()},"customerName"=>d with{RecordCustomerName=Text()},
"description"=>d with{Description=Text()},"collectionSalesperson"=>d with{CollectionSalesperson=Text()},
"bank"=>d with{Bank=Text()},"account"=>d with{Account=Text()},"check"=>d with{Check=Text()},
"receipt"=>d with{Receipt=Text()},"paymentPlace"=>d with{PaymentPlace=Text()},
"principalDebtor"=>d with{PrincipalDebtor=Text()},"date"=>d with{Date=Date()},"due"=>d with{Due=Date()},
"total"=>d with{Total=Amount()},"typeCode"=>d with{Type=s()},
_=>throw new ArgumentException("Maya düzenleme alanı desteklenmiyor: "+field)};int s(){int v;return value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out v)?v:value.ValueKind==JsonValueKind.String&&int.TryParse(value.GetString(),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out v)?v:throw new ArgumentException("Geçerli bir tam sayı girin.");}}return await Preview(d,ticket.Options,company,ct);}
/// <summary>
/// Drops fractions of a second, so 12:00:00.750 becomes 12:00:00. Receipt lookups and written dates
/// therefore use the same value.
/// </summary>
private static DateTime Seconds(DateTime date)=>new(date.Ticks-date.Ticks%TimeSpan.TicksPerSecond);
/// <summary>
/// Resolves every ERP record the document needs under the caller's transaction. Rule failures
/// become Error rather than exceptions, while access denials still throw.
/// </summary>
internal async Task<MayaState> State(MayaDocument d,MayaOptions o,SqlTransaction tx,CancellationToken ct){
// For invoices the customer code "Z001" is looked up as "EFES".
var source=await Code("Cariler","MayaKodu",!d.Collection&&d.Customer=="Z001"?"EFES":d.Customer,tx,ct);var customer=source;Dictionary<string,object?>?branch=null;
// For invoices, the record customer is the Cariler row whose Kodu equals the source's Kodu, with
// the same substitution. Failing that, it is the parent customer of a CariSube row with that code,
// and that customer gets the full customer check.
if(!d.Collection&&source!=null){var code=S(source,"Kodu");if(code=="Z001")code="EFES";customer=await Code("Cariler","Kodu",code,tx,ct);if(customer==null){branch=await Code("CariSube","Kodu",code,tx,ct);if(branch!=null){customer=await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",tx,ct,("@id",branch["CariId"]),("@company",importContext.Company));Demand(customer,true);}}}
// For collections, an explicit RecordCustomerCode replaces the customer found by Maya code.
if(d.Collection&&d.RecordCustomerCode!=null)customer=await Code("Cariler","Kodu",d.RecordCustomerCode,tx,ct);
// The listed salesperson is looked up separately only for an invoice whose listed and applied
// codes differ.
var sales=await Code("Plasiyer","Kodu",d.Collection?d.CollectionSalesperson:d.Salesperson,tx,ct);var listedSales=d.Collection?sales:(d.ListedSalesperson==d.Salesperson?sales:await Code("Plasiyer","Kodu",d.ListedSalesperson,tx,ct));var project=await Code("ProjeKodlari","Kodu",o.Project,tx,ct);Dictionary<string,object?>?payment=null;int projectId=0;var materials=new List<Dictionary<string,object?>?>();var warehouses=new List<Dictionary<string,object?>?>();Dictionary<string,object?>?existing;
// A collection looks for an existing receipt only when its date year is at least 1753, matching on
// reference and the second-truncated date. An existing receipt whose customer is not visible is
// denied unless access is unrestricted. For invoices, a material is matched by UreticiKodu, then
// Kodu. A warehouse is matched by AmbarKodu, then EntegrasyonKodu, then the default depot. Both
// lists keep one entry per line, nulls included. The project id comes from the source's ProjeId,
// then the option project, then 0, and a found project must belong to the company.
if(d.Collection){await MobileCollectionCompany.Demand(connection,tx,commandTimeout,ct);if(d.Date.Year>=1753)await MobileCollectionCompany.DemandKnownReference(connection,tx,d.Reference,commandTimeout,ct,Seconds(d.Date));existing=d.Date.Year<1753?null:await One("SELECT TOP(1) f.* FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.DigerReferansKodu=@reference AND f.TARIH=@date AND "+MobileCollectionCompany.Predicate("f","@company","dbo."),tx,ct,("@company",importContext.Company),("@reference",d.Reference),("@date",Seconds(d.Date)));if(existing!=null){var owner=await Code("Cariler","Kodu",S(existing,"CARIKOD"),tx,ct);if(owner==null&&!importContext.Access.Unrestricted)throw new ErpAccessDeniedException();}}else{foreach(var line in d.Lines){materials.Add(await Code("Malzemeler","UreticiKodu",line.Code,tx,ct)??await Code("Malzemeler","Kodu",line.Code,tx,ct));warehouses.Add(await Code("MalzemeAmbarlari","AmbarKodu",line.Warehouse,tx,ct)??await Code("MalzemeAmbarlari","EntegrasyonKodu",line.Warehouse,tx,ct)??await Code("MalzemeAmbarlari","AmbarKodu",o.Depot,tx,ct));}payment=await ErpSimpleSalesInvoiceWriter.DefaultPayment(connection,tx,importContext.Company,commandTimeout,ct);projectId=Convert.ToInt32(source?.GetValueOrDefault("ProjeId")??project?.GetValueOrDefault("Id")??0);if(projectId>0){var auto=await One("SELECT * FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Id=@id",tx,ct,("@id",projectId));if(auto!=null){if(S(auto,"SirketKodu")!=importContext.Company)throw new ErpAccessDeniedException();Demand(auto);}}existing=customer==null?null:await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer AND (No=@number OR (@number IS NULL AND No IS NULL)) AND Turu=@type ORDER BY BelgeId",tx,ct,("@company",importContext.Company),("@customer",customer["CariId"]),("@number",d.Number),("@type",d.Type),("@reference",d.Reference));Demand(existing);}
// When no invoice exists for this customer, it searches for the same number and type on another
// customer. If both that document and its customer are allowed for the user, the status text is
// replaced.
var status=existing!=null?"ERP’de kayıtlı":"Hiç kayıtlı değil";if(!d.Collection&&existing==null&&customer!=null){var number=await One("SELECT TOP(1) * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND (No=@number OR (@number IS NULL AND No IS NULL)) AND Turu=@type AND CariId<>@customer",tx,ct,("@company",importContext.Company),("@number",d.Number),("@type",d.Type),("@customer",customer["CariId"]));if(number!=null&&OrderImportService.Allowed(number,importContext.Access,false)){var dest=await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",tx,ct,("@id",number["CariId"]),("@company",importContext.Company));if(dest!=null&&OrderImportService.Allowed(dest,importContext.Access,true))status="Aynı numara başka yetkili caride var; kaynak gibi aktarılabilir, kontrol edin.";}}
// The checks run in order and the first failure sets error. After all lookups succeed, each line
// goes through unit resolution and amount rules so that their exceptions surface here instead of
// at write time.
var error="";if(existing==null)try{if(!d.Collection){if(source==null||customer==null)error="Cari Maya Kodu veya bağlı kayıt carisi bulunamadı: "+d.Customer;else if(sales==null)error="Satış Tems(Plasiyer) Kodu bulunamadı: "+d.Salesperson;else if(o.Project!=""&&project==null)error="Proje kodu bulunamadı: "+o.Project;else if(source.GetValueOrDefault("ProjeId")==null&&project==null)error="Kaynak carinin ProjeId değeri ve parametre projesi boş; Windows aktarımı da kalem projesini belirleyemiyor.";else if(d.Type is<short.MinValue or>short.MaxValue)error="Maya fatura türü ERP short aralığında olmalıdır.";else if(d.Lines.Length==0)error="Fatura kalemleri boş.";else if(materials.Any(m=>m==null))error="Malzeme bulunamadı: "+string.Join(", ",d.Lines.Where((_,i)=>materials[i]==null).Select(l=>l.Code));else if(warehouses.Any(w=>w==null))error="Satır ambarı/entegrasyon kodu veya ön tanımlı ambar bulunamadı.";else foreach((MayaLine add,int adi)in d.Lines.Select((l,i)=>(l,i))){var all=Line(add,materials[adi]!);InvoiceUnits.Resolve(materials[adi]!,new InvoiceLineInput(0,Convert.ToInt32(materials[adi]!["MalzemeId"]),all.Unit,all.Quantity,all.Price,all.Vat,all.Discounts));ErpSimpleInvoiceRules.Amounts(all);}}
// An out-of-range date overwrites any earlier error, and the date-lock checks still run when an
// earlier error was set. A CardRuleException's message becomes the error, and any
// ArithmeticException maps to a fixed range message.
if(d.Date.Year<1753||(d.Collection&&d.Due.Year<1753))error="Kaynak tarih ERP SQL datetime aralığının dışında.";else foreach(int type in d.Collection?new[]{15,4,6,8,7}:[3])await ErpDocumentDateLock.Demand(connection,tx,importContext.Company,type,d.Date,"Maya",commandTimeout,ct);}catch(CardRuleException e){error=e.Message;}catch(ArithmeticException){error="ERP sayısal aralığı aşıldı.";}
return new(source,customer,branch,sales,listedSales,project,payment,existing,materials,warehouses,projectId,status,error);}
/// <summary>
/// Takes the unit from the material's Brm1 and puts the line's single discount into the first of
/// six discount slots.
/// </summary>
private static SimpleImportedInvoiceLine Line(MayaLine l,Dictionary<string,object?>m)=>new(l.Quantity,S(m,"Brm1"),l.Price,l.Vat,[MayaImport.Discount(l),0,0,0,0,0],0,0,0,l.Name,0,"",null,0,null);
/// <summary>
/// Only the session's own department is accepted, and project and depot codes may be at most 100
/// characters. Restricted users must also hold that department.
/// </summary>
private static void Options(MayaOptions o,IntegrationImportContext c){if(o==null||o.Department==null||o.Project==null||o.Depot==null||o.Department!=c.Department||o.Project.Length>100||o.Depot.Length>100)throw new ArgumentException("Maya faturaları kaynak yardımcı gibi oturum bölümünde aktarılır; seçenekleri kontrol edin.");if(!c.Access.Unrestricted&&!c.Access.Departments.Contains(c.Department))throw new ErpAccessDeniedException();}
/// <summary>
/// ErpStatus is blanked before hashing, so status text alone never invalidates a ticket. Changes to
/// the parameters row, the context or the company do.
/// </summary>
private string StateHash(MayaState s,Dictionary<string,object?>?parameters,Dictionary<string,object?>?company)=>Hash(new{state=s with{ErpStatus=""},parameters,context=importContext,company});
/// <summary>
/// Parameters are read inside the same transaction. The rollback writes nothing and releases the
/// locks taken by State. The nonce is a fresh GUID and the expiry is two hours ahead.
/// </summary>
internal async Task<object> Preview(MayaDocument d,MayaOptions o,Dictionary<string,object?>company,CancellationToken ct){Options(o,importContext);using var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);var s=await State(d,o,tx,ct);string ticket=dataProtector.Protect(JsonSerializer.Serialize(new MayaSnapshot(d,o,StateHash(s,await Parameters(tx,ct),company),Scope,DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds(),Guid.NewGuid().ToString("N"))));await tx.RollbackAsync(ct);return View(d,s,ticket);}
/// <summary>
/// Both g and a hold the reference without its "Maya" prefix, or Sap when the prefix is absent. h
/// is null when SapWasNull. The invoice due date is computed by the writer from the date, the
/// listed due date and the default payment.
/// </summary>
private static object View(MayaDocument d,MayaState s,string ticket){string c=d.Id,e=d.Number,f=d.DocumentNumber,g=d.Reference.StartsWith("Maya",StringComparison.Ordinal)?d.Reference[4..]:d.Sap,h=d.SapWasNull?null:d.Sap;return new{c,e,f,g,h,a=d.Reference.StartsWith("Maya",StringComparison.Ordinal)?d.Reference[4..]:d.Sap,d.Order,d.Reference,d.Date,listedDue=d.ListedDue,due=d.Collection?Seconds(d.Due):ErpSimpleSalesInvoiceWriter.Due(d.Date,d.Due,s.Payment),customerCode=d.Customer,customerName=d.CustomerName,sourceCode=s.SourceCustomer==null?"Yok":S(s.SourceCustomer,"Kodu"),sourceName=S(s.SourceCustomer,"Adi"),recordCode=d.RecordCustomerCode??(s.Customer==null?"Yok":S(s.Customer,"Kodu")),recordName=d.RecordCustomerName??(s.Customer==null?"ERP’de bulunamadı; Maya kodunu kontrol edin.":S(s.Customer,"Adi")),recordFound=s.SourceCustomer!=null,listedSalesperson=d.ListedSalesperson,listedSales=s.ListedSales==null?"Yok (ERP’de bulunamadı)":S(s.ListedSales,"Adi"),appliedSalesperson=d.Salesperson,description=d.Description,total=d.Total,existingTotal=N(s.Existing,d.Collection?"TOPLAM":"GenelToplam"),duplicate=s.Existing!=null,s.ErpStatus,typeName=MayaImport.ListTypeName(d.Type,d.Collection),d.Type,invoiceType=d.InvoiceType,d.Modified,d.Receipt,d.Bank,d.Check,d.Receiver,d.Currency,d.CollectionSalesperson,d.Account,principal=d.PrincipalDebtor,paymentPlace=d.PaymentPlace,s.Error,
lines=d.Lines.Select((l,i)=>new{code=l.Code,name=l.Name,unit=l.Unit,warehouse=l.Warehouse,quantity=l.Quantity,sourcePrice=l.SourcePrice??l.Price,parameterPrice=l.Price,vat=l.Vat,discount=MayaImport.Discount(l),discountAmount=l.Discount,l.DiscountRate,net=l.Net,vatAmount=l.VatAmount,total=l.Total,l.Currency,l.Position,l.Created,l.CreatedTime,l.StorageLocation,erpUnit=S(s.Materials[i],"Brm1"),erpWarehouse=S(s.Warehouses[i],"AmbarKodu")}),ticket};}
/// <summary>
/// A CryptographicException, JsonException, ArgumentException or null result all become the same
/// request to list again.
/// </summary>
private MayaSnapshot Ticket(string value){try{return JsonSerializer.Deserialize<MayaSnapshot>(dataProtector.Unprotect(value))??throw new JsonException();}catch(Exception e)when(e is CryptographicException or JsonException or ArgumentException){throw new CardRuleException("Maya önizlemesi geçersiz. Yeniden listeleyin.");}}
/// <summary>
/// Ticket options are checked again, and only collections take a new DefaultPos. The exclusive
/// application lock belongs to the transaction, is keyed by company and nonce, and waits up to 15
/// seconds; a negative result raises error 51000. A log row carrying the nonce marker means this
/// ticket already ran. Access to that record is then checked and the transaction is rolled back
/// without writing.
/// </summary>
internal async Task<object> Execute(MayaExecute input,Dictionary<string,object?> company,Func<CancellationToken,Task> authorize,CancellationToken ct){if(!input.Confirmed)throw new ArgumentException("Maya aktarım onayı gereklidir.");var ticket=Ticket(input.Ticket);if(ticket.Scope!=Scope||ticket.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds())throw new CardRuleException("Maya önizlemesinin kapsamı veya süresi değişti.");Options(ticket.Options,importContext);var d=ticket.Document;var o=d.Collection?ticket.Options with{DefaultPos=input.DefaultPos??ticket.Options.DefaultPos}:ticket.Options;using var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);string ownerKey="Maya:"+ticket.Nonce;using(var lockCmd=new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;IF @r<0 THROW 51000,'Maya busy',1;",connection,tx)){lockCmd.CommandTimeout=commandTimeout;lockCmd.Parameters.AddWithValue("@key",importContext.Company+":"+ownerKey);await lockCmd.ExecuteNonQueryAsync(ct);}var logs=await Rows("SELECT TOP(1) KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE Header=N'Web App · Maya aktarımı' AND SirketKodu=@company AND KullaniciId=@user AND CHARINDEX(@marker,Details)>0",tx,ct,("@company",importContext.Company),("@user",importContext.UserId),("@marker",ownerKey));if(logs.Count>0){Dictionary<string,object?>?owner;if(d.Collection){var duplicate=await One("SELECT * FROM dbo.ST_TABLO_TAHSILATFIS WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",tx,ct,("@id",logs[0]["KayitId"]),("@company",importContext.Company))??throw new ErpAccessDeniedException();owner=await Code("Cariler","Kodu",S(duplicate,"CARIKOD"),tx,ct);}else{var duplicate=await One("SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",tx,ct,("@id",logs[0]["KayitId"]),("@company",importContext.Company))??throw new ErpAccessDeniedException();Demand(duplicate);owner=await One("SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",tx,ct,("@id",duplicate["CariId"]),("@company",importContext.Company));Demand(owner,true);}if(owner==null&&!d.Collection)throw new ErpAccessDeniedException();await authorize(ct);await tx.RollbackAsync(ct);return new{alreadyExecuted=true,cancelled=true,documentId=logs[0]["KayitId"],message="Bu Maya belgesi daha önce aktarıldı; tekrar kayıt oluşturulmadı."};}
// A document already present in the ERP is reported with its stored total and never written twice.
var state=await State(d,o,tx,ct);if(state.Existing!=null){await authorize(ct);await tx.RollbackAsync(ct);return new{matchesExisting=true,cancelled=true,existing=new{total=N(state.Existing,d.Collection?"TOPLAM":"GenelToplam")},message="Belge zaten kayıtlı; tekrar aktarılmadı."};}
// Any change in mappings, parameters, context or company since the preview makes the hashes
// differ.
if(ticket.State!=StateHash(state,await Parameters(tx,ct),company))throw new CardRuleException("Maya ERP eşlemeleri veya mali ayarlar değişti. Yeniden önizleyin.");
if(state.Error!="")throw new CardRuleException(state.Error);
await authorize(ct);
int id;object invoice;
// After saving, the collection reads back its own TOPLAM. The invoice text joins DocumentNumber
// and Description with a newline.
if(d.Collection){id=await SaveCollection(d,o,state,tx,ct);var hesap=await One("SELECT TOPLAM FROM dbo.ST_TABLO_TAHSILATFIS WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",tx,ct,("@id",id),("@company",importContext.Company))??throw new ErpAccessDeniedException();invoice=new{id,total=N(hesap,"TOPLAM")};}else{var lines=d.Lines.Select((l,i)=>new SimpleInvoiceResolvedLine(Line(l,state.Materials[i]!),state.Materials[i]!,state.Warehouses[i]!)).ToArray();var writer=new ErpSimpleSalesInvoiceWriter(connection,new SimpleInvoiceWriteContext(importContext.Company,importContext.UserId,importContext.LoginName,importContext.UserName,importContext.Department),commandTimeout);var document=new SimpleInvoiceDocument(d.Number,d.Reference,d.Date,d.Due,d.DocumentNumber+"\n"+d.Description,1,1,lines,"Maya fatura aktarımı",(short)d.Type,0,Convert.ToInt32(state.Sales!["PlasiyerId"]),state.ProjectId,true,Convert.ToInt32(state.Branch?.GetValueOrDefault("CariSubeId")??0),false,true);
// The last line's warehouse becomes the document warehouse. State rejects empty line lists, so
// index ^1 exists.
invoice=await writer.Write(document,state.Customer!,state.Warehouses[^1]!,company,tx,ct);
// The new id is read from the "id" property of the writer's serialized result.
id=JsonSerializer.SerializeToElement(invoice).GetProperty("id").GetInt32();}
// Stores ownerKey as the marker that a repeated Execute with the same ticket searches for.
await ErpBusinessLog.Write(connection,tx,commandTimeout,importContext.Company,importContext.UserId,importContext.LoginName,d.Collection?15:3,0,id,"Maya aktarımı",true,ct,false,null,ownerKey);
// Authorization runs again right before commit, so a late failure leaves the transaction
// uncommitted.
await authorize(ct);await tx.CommitAsync(ct);return new{executed=true,cancelled=false,documentId=id,invoice,message="Maya belgesi aktarıldı."};}
/// <summary>
/// The description appends the record customer's name or a fixed text. CARIKOD falls back to "Yok",
/// and FISNO drops the "Maya" prefix.
/// </summary>
private async Task<int> SaveCollection(MayaDocument d,MayaOptions o,MayaState s,SqlTransaction tx,CancellationToken ct){var header=new Dictionary<string,object?>{{"SirketKodu",importContext.Company},{"KONUMLONG",0m},{"ACIKLAMA",d.Description+" "+(d.RecordCustomerName??(s.Customer==null?"Erp'De Bulunamadı!(Diğer Sekmesinden Maya Kodunu Kontrol Ediniz) ":S(s.Customer,"Adi")))},{"AKTARIMZAMAN",OrderImportService.Now},{"TARIH",Seconds(d.Date)},{"STKOD",d.CollectionSalesperson},{"SUBEKODU",0},{"CARIKOD",d.RecordCustomerCode??(s.Customer==null?"Yok":S(s.Customer,"Kodu"))},{"CariZiyaretId",0},{"MAKBUZNO",d.Receipt},{"DURUMU",1},{"FISNO",d.Reference.StartsWith("Maya",StringComparison.Ordinal)?d.Reference[4..]:d.Sap},{"DigerReferansKodu",d.Reference},{"TOPLAM",d.Total},{"PROJEKODU",o.Project}};
// Validates the header as an insert. Writing with id 0 returns the new ID.
SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,"ST_TABLO_TAHSILATFIS",commandTimeout,ct),header,true);int id=await SqlRecordWriter.Write(connection,tx,"ST_TABLO_TAHSILATFIS","ID",0,header,commandTimeout,ct);
// Links the detail to the header through FISID. TURKOD maps type 0 to "1", 6 to "2", 2 to "3", 3
// or 4 to "4", 13 to "7", and any other type to "-1".
var detail=new Dictionary<string,object?>{{"ODEMEYER",d.PaymentPlace},{"NETSISFISNO",d.Reference},{"SERINO",d.Check},{"BANKA",d.Bank},{"FISID",id},{"TUTAR",d.Total},{"SENETNO",d.Check},{"TURKOD",d.Type switch{0=>"1",6=>"2",2=>"3",3 or 4=>"4",13=>"7",_=>"-1"}},{"TUR",MayaImport.TypeName(d.Type,true)},{"SENEDEIST",0},{"VADE",Seconds(d.Due)},{"HESAPNO",d.Account},{"VISAONAYKODU",""},{"BANKAKOD",d.PrincipalDebtor}};
// VISAPOSKODU is set only when DefaultPos is on, the type is 6 and the salesperson has a non-empty
// OnTanimliPos.
if(o.DefaultPos&&d.Type==6&&S(s.Sales,"OnTanimliPos")!="")detail["VISAPOSKODU"]=S(s.Sales,"OnTanimliPos");
// Returns the header ID rather than the detail ID.
SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,"ST_TABLO_TAHSILATDETAY",commandTimeout,ct),detail,true);await SqlRecordWriter.Write(connection,tx,"ST_TABLO_TAHSILATDETAY","ID",0,detail,commandTimeout,ct);return id;}}
