/*
 * Reads, versions, writes, deletes and audits company definition rows in dbo.Sirketler,
 * dbo.Bolumler and dbo.SirketBankaHesaplari, always inside a connection and transaction the caller
 * supplies. State takes UPDLOCK/HOLDLOCK locks on the company with its divisions and bank
 * accounts, so the hash from Version reflects rows that other transactions cannot change until
 * commit. Each delete first demands that no referencing rows exist, in the connection's database
 * and also in the business database when that differs, then requires exactly one affected row.
 * Audit appends a row to the Log table that describes the save or removal.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
internal sealed class CompanyDefinitionStore
{
 private ErpDatabaseSettings settings;
 public CompanyDefinitionStore(ErpDatabaseSettings settings){this.settings=settings;}
 /// <summary>
 /// Delegates to SqlRowReader with the configured command timeout; State reads each row as a
 /// column-name dictionary.
 /// </summary>
 internal Task<List<Dictionary<string,object?>>> Read(SqlConnection c,SqlTransaction t,string sql,CancellationToken ct,params (string,object)[] args)=>SqlRowReader.Read(c,t,sql,settings.CommandTimeoutSeconds,ct,args);
 internal async Task<int> Execute(SqlConnection c,SqlTransaction t,string sql,CancellationToken ct,params (string,object)[] args)
 {
  using var q=new SqlCommand(sql,c,t){CommandTimeout=settings.CommandTimeoutSeconds};
  // Null argument values become DBNull.Value, because a parameter whose Value is null is not sent
  // as SQL NULL.
  foreach(var(n,v)in args)q.Parameters.AddWithValue(n,v??DBNull.Value);
  return await q.ExecuteNonQueryAsync(ct);
 }
 /// <summary>
 /// Lists the non-computed, non-identity columns of dbo.&lt;table&gt;, resolved through OBJECT_ID,
 /// with type, length, precision, scale and nullability.
 /// </summary>
 internal Task<List<Dictionary<string,object?>>> Schema(SqlConnection c,SqlTransaction t,string table,CancellationToken ct)=>Read(c,t,"SELECT name,TYPE_NAME(system_type_id) type,max_length length,precision,scale,is_nullable nullable FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND is_computed=0 AND is_identity=0",ct,("@table","dbo."+table));
 internal async Task<Dictionary<string,object?>> State(SqlConnection c,SqlTransaction t,int id,CancellationToken ct)
 {
  // A missing company raises CardRuleException with 404, and the lock hints hold the row until the
  // transaction ends.
  var company=(await Read(c,t,"SELECT * FROM dbo.Sirketler WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id",ct,("@id",id))).SingleOrDefault()??throw new CardRuleException("Şirket bulunamadı.",404);var code=company["SirketKodu"];
  // Child rows are matched by company code and ordered by ID, so the snapshot order is
  // deterministic, which Version depends on.
  return new(){["company"]=company,["divisions"]=await Read(c,t,"SELECT * FROM dbo.Bolumler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@code ORDER BY ID",ct,("@code",code!)),["bankAccounts"]=await Read(c,t,"SELECT * FROM dbo.SirketBankaHesaplari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@code ORDER BY Id",ct,("@code",code!))};
 }
 /// <summary>
 /// Produces the uppercase hex SHA-256 (64 characters) of the JSON form, so any changed value or
 /// row order changes it.
 /// </summary>
 internal static string Version(Dictionary<string,object?>state)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state)));
 internal async Task<int> Write(SqlConnection c,SqlTransaction t,string table,int id,Dictionary<string,object?>values,CancellationToken ct)
 {
  // Any table name outside these three throws before schema lookup or SQL is built.
  if(!new[]{"Sirketler","Bolumler","SirketBankaHesaplari"}.Contains(table))throw new InvalidOperationException();
  // An empty values set skips the write and returns id unchanged; id 0 makes Validate treat the
  // record as new.
  if(values.Count==0)return id;var columns=await SqlRecordSchema.Read(c,t,table,settings.CommandTimeoutSeconds,ct);SqlRecordSchema.Validate(columns,values,id==0);return await SqlRecordWriter.Write(c,t,table,"ID",id,values,settings.CommandTimeoutSeconds,ct);
 }
 internal async Task DemandBankUnreferenced(SqlConnection c,SqlTransaction t,int id,string company,string businessDatabase,CancellationToken ct)
 {
  // Searches columns named SirketBankaHesapId or SirketBankaHesabiId, passing a callback that
  // returns false for every column.
  var references=new[]{"SirketBankaHesapId","SirketBankaHesabiId"};await SqlRecordReferenceGuard.DemandNone(c,t,settings.CommandTimeoutSeconds,"SirketBankaHesaplari","Id",id,references,(_,_,_)=>false,ct);
  // Repeats the check in the business database only when its name differs case-insensitively from
  // the connection's database.
  if(!string.Equals(c.Database,businessDatabase,StringComparison.OrdinalIgnoreCase))await SqlRecordReferenceGuard.DemandNone(c,t,settings.CommandTimeoutSeconds,"SirketBankaHesaplari","Id",id,references,(_,_,_)=>false,ct,businessDatabase);
 }
 internal async Task DeleteBankAccount(SqlConnection c,SqlTransaction t,int id,string company,string businessDatabase,CancellationToken ct)
 {
  await DemandBankUnreferenced(c,t,id,company,businessDatabase,ct);
  // Filtering by company code means an id owned by another company deletes nothing and so fails
  // with 409.
  var rows=await Execute(c,t,"DELETE dbo.SirketBankaHesaplari WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",company));
  if(rows!=1)throw new CardRuleException("Şirket banka hesabı silinemedi; işlem geri alındı.",409);
 }
 internal async Task DemandDivisionUnreferenced(SqlConnection c,SqlTransaction t,int id,string company,string businessDatabase,CancellationToken ct)
 {
  // Confirms and locks ownership of the division, and its BolumKodu feeds the code-based checks
  // that follow.
  var owner=(await Read(c,t,"SELECT BolumKodu FROM dbo.Bolumler WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",id),("@company",company))).SingleOrDefault()??throw new CardRuleException("Bölüm bu şirkete ait değil.",409);
  await SqlRecordReferenceGuard.DemandNone(c,t,settings.CommandTimeoutSeconds,"Bolumler","ID",id,["BolumId"],(_,_,_)=>false,ct);
  // Code checks cover BolumKodu, BolumNo and AktifBolum; here the callback matches
  // dbo.Bolumler.BolumKodu itself.
  await SqlRecordReferenceGuard.DemandNoCode(c,t,settings.CommandTimeoutSeconds,Convert.ToString(owner["BolumKodu"])!,company,["BolumKodu","BolumNo","AktifBolum"],(s,table,col)=>s=="dbo"&&table=="Bolumler"&&col=="BolumKodu",ct);
  if(!string.Equals(c.Database,businessDatabase,StringComparison.OrdinalIgnoreCase))await SqlRecordReferenceGuard.DemandNoCode(c,t,settings.CommandTimeoutSeconds,Convert.ToString(owner["BolumKodu"])!,company,["BolumKodu","BolumNo","AktifBolum"],(_,_,_)=>false,ct,businessDatabase);
 }
 internal async Task DeleteDivision(SqlConnection c,SqlTransaction t,int id,string company,string businessDatabase,CancellationToken ct)
 {
  await DemandDivisionUnreferenced(c,t,id,company,businessDatabase,ct);
  var rows=await Execute(c,t,"DELETE dbo.Bolumler WHERE ID=@id AND SirketKodu=@company",ct,("@id",id),("@company",company));
  if(rows!=1)throw new CardRuleException("Bölüm silinemedi.",409);
 }
 internal async Task Audit(SqlConnection c,SqlTransaction t,ErpIdentity actor,string scope,string database,int id,bool added,CancellationToken ct,IReadOnlyList<int>?deletedBankAccountIds=null,IReadOnlyList<int>?deletedDivisionIds=null,bool removedCompany=false,Dictionary<string,object?>?removedCompanyRow=null)
 {
  // A blank log database name fails with 409 before anything is written.
  if(string.IsNullOrWhiteSpace(database))throw new CardRuleException("İşlem günlüğü veritabanı belirlenemedi.",409);
  // For example, a save that deleted bank accounts 4 and 7 is logged as both an edit and a
  // removal, with details ending " Silinen şirket banka hesabı ID: 4,7".
  var removed=removedCompany||deletedBankAccountIds?.Count>0||deletedDivisionIds?.Count>0;
  // GetValueOrDefault lets a row without a "Yıl" column pass, while missing code or name keys
  // would throw.
  var details=removedCompany?"Web App · Yalnız şirket tanım kaydı silindi. Şirket verileri, bölümler ve banka hesapları korundu. · "+BusinessAuditText.Fields(("Kod",removedCompanyRow?["SirketKodu"]),("Ad",removedCompanyRow?["Adi"]),("Yıl",removedCompanyRow?.GetValueOrDefault("Yıl"))):"Web App · Şirket tanımı, bölümler ve banka hesapları kaydedildi.";
  details+=(deletedBankAccountIds?.Count>0?" Silinen şirket banka hesabı ID: "+string.Join(',',deletedBankAccountIds):"")+(deletedDivisionIds?.Count>0?" Silinen bölüm ID: "+string.Join(',',deletedDivisionIds):"");
  // The database name is bracket-quoted with ] doubled; Degistirme is set only when the call
  // neither adds nor removes the company.
  await Execute(c,t,"INSERT ["+database.Replace("]","]]")+"].dbo.Log(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@date,N'Web App · Şirket Tanımı',@details,@actor,@name,99,2,@id,@scope,@add,@edit,@removed)",ct,("@date",DateTime.Now),("@actor",actor.Id),("@name",actor.DisplayName+" · Web App"),("@id",id),("@scope",scope),("@add",added),("@edit",!added&&!removedCompany),("@details",details),("@removed",removed));
 }
}
