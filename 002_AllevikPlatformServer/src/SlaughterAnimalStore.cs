/*
 * Reads and saves slaughter animal records in dbo.MezbaaHayvanlar, limited to the session's
 * company and customer access and, if the user's flag is set, to rows with a non-empty ear tag.
 * Reads run on the shared connection with no transaction. Save runs one Serializable transaction
 * that holds update locks on every row it reads. For new records, Save first calls Replay, which
 * matches the client's creation request against an earlier audit-log entry so that a retried
 * request returns the same id. The audit entry that Save writes carries the receipt and digest
 * that Replay looks for later.
 */
namespace Allevik.Platform.Server;

using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

internal sealed class SlaughterAnimalStore(SqlConnection connection, SlaughterAnimalContext context, int timeout)
{
  string Scope(SqlCommand q){q.Parameters.AddWithValue("@company",context.Company);return "h.SirketKodu=@company AND "+SlaughterScope.CustomerPredicate(q,context.Access)+(context.HideEmpty?" AND NOT((N''=h.KupeNo) AND h.KupeNo IS NOT NULL)":"");}
  /// <summary>
  /// Returns every in-scope row, newest Id first, and copies Id into a lower-case "id" key
  /// alongside the original.
  /// </summary>
  internal async Task<List<Dictionary<string,object?>>> List(CancellationToken ct){using var q=new SqlCommand("",connection){CommandTimeout=timeout};q.CommandText="SELECT h.* FROM dbo.MezbaaHayvanlar h WHERE "+Scope(q)+" ORDER BY h.Id DESC";var rows=await MaterialService.Read(q,ct);foreach(var row in rows)row["id"]=row["Id"];return rows;}
  /// <summary>
  /// When a transaction is given, UPDLOCK and HOLDLOCK keep the row locked until commit. A missing
  /// row and an out-of-scope row both raise ErpAccessDeniedException, so callers cannot tell the
  /// two apart.
  /// </summary>
  async Task<Dictionary<string,object?>> Raw(int id,SqlTransaction? tx,CancellationToken ct){using var q=new SqlCommand("",connection,tx){CommandTimeout=timeout};q.Parameters.AddWithValue("@id",id);q.CommandText="SELECT h.* FROM dbo.MezbaaHayvanlar h"+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE h.Id=@id AND "+Scope(q);var row=(await MaterialService.Read(q,ct)).SingleOrDefault();return row??throw new ErpAccessDeniedException();}
  /// <summary>
  /// Takes the first company parameter row by Id; inside a transaction it is locked like the animal
  /// row.
  /// </summary>
  internal Task<List<Dictionary<string,object?>>> Parameters(SqlTransaction? tx,CancellationToken ct)=>SqlRowReader.Read(connection,tx,"SELECT TOP(1) YagliYagsizOran FROM dbo.MezbaaGenelParametre"+(tx==null?"":" WITH(UPDLOCK,HOLDLOCK)")+" WHERE SirketKodu=@company ORDER BY Id",timeout,ct,("@company",context.Company));
  /// <summary>
  /// Returns null when no parameter row exists; otherwise the first row's fat/lean ratio is
  /// converted to decimal.
  /// </summary>
  static decimal? Rate(List<Dictionary<string,object?>> rows){var value=rows.FirstOrDefault()?.GetValueOrDefault("YagliYagsizOran");return value==null?null:Convert.ToDecimal(value);}
  internal async Task<object> Card(int id,CancellationToken ct){var row=await Raw(id,null,ct);return new{data=row,version=SectoralDefinitionStore.Version(row),slaughterRate=Rate(await Parameters(null,ct)),scope=context.Scope};}
  /// <summary>
  /// The "N" format writes the creation request GUID as 32 hex digits without hyphens; this token
  /// is what Replay searches for in the audit details.
  /// </summary>
  static string CreationReceipt(SlaughterAnimalWrite input)=>"Request:SlaughterAnimal:"+input.CreationRequest!.Value.ToString("N");
  /// <summary>
  /// Hashes the JSON of the whole input, so any changed field gives a different digest for the same
  /// creation request.
  /// </summary>
  static string CreationDigest(SlaughterAnimalWrite input)=>"SHA256:"+Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(input,ErpDecimalJson.Api)));
  /// <summary>
  /// Returns the id of an earlier save of the same creation request, or null when none is logged;
  /// it must run inside the Save transaction.
  /// </summary>
  async Task<int?> Replay(SlaughterAnimalWrite input,SqlTransaction tx,CancellationToken ct)
  {
    // The app lock is owned by the transaction, so it is released at commit or rollback and
    // serialises concurrent creates with the same request key. A negative sp_getapplock result,
    // such as a timeout after 15000 ms, becomes a 409.
    using(var gate=new SqlCommand("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; SELECT @r;",connection,tx)){gate.CommandTimeout=timeout;gate.Parameters.AddWithValue("@key","SlaughterAnimal:"+context.Scope+":"+input.CreationRequest!.ToString());if(Convert.ToInt32(await gate.ExecuteScalarAsync(ct))<0)throw new CardRuleException("Yeni hayvan kaydı başka bir istekte işleniyor. Tekrar deneyin.",409);}
    // Looks for this user's "add" audit entry in module 17, program 2 whose details contain the
    // receipt token; the newest entry wins.
    var audit=(await SqlRowReader.Read(connection,tx,"SELECT TOP(1) KayitId,Details FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND ModuleNo=17 AND ProgramNo=2 AND Ekleme=1 AND Header LIKE N'Web App · Hayvan Kayd% · Ekle' AND CHARINDEX(@token,Details)>0 ORDER BY Tarih DESC",timeout,ct,("@company",context.Company),("@user",context.UserId),("@token",CreationReceipt(input)))).SingleOrDefault();
    // A matching receipt without the same digest followed by " ·" means the request id was reused
    // with different content, which is rejected with 409.
    if(audit==null)return null; if(!(Convert.ToString(audit["Details"])??"").Contains(CreationDigest(input)+" ·",StringComparison.Ordinal))throw new CardRuleException("Bu yeni kayıt isteği farklı içerikle daha önce kaydedilmiş. Önce kayıtlı hayvanı kontrol edin.",409);
    // Reloads the logged record with HideEmpty off, so a blank ear tag does not hide it but
    // company and customer scope still apply; a record now out of scope raises access denied
    // rather than being replayed.
    var id=Convert.ToInt32(audit["KayitId"]);var existing=await new SlaughterAnimalStore(connection,context with{HideEmpty=false},timeout).Raw(id,tx,ct);return id;
  }
  /// <summary>
  /// Serves paged pickers for "customers" (access-scoped, company-filtered) or "species"
  /// (unfiltered); any other kind is an ArgumentException.
  /// </summary>
  internal async Task<object> Lookup(string kind,string search,int offset,int limit,CancellationToken ct)
  {
    // Offset must be zero or more and the page size 1 to 100.
    if(offset<0||limit is<1 or>100)throw new ArgumentException("Seçim sayfası geçersiz.");
    using var q=new SqlCommand("",connection){CommandTimeout=timeout};q.Parameters.AddWithValue("@company",context.Company);q.Parameters.AddWithValue("@search",search);q.Parameters.AddWithValue("@offset",offset);q.Parameters.AddWithValue("@limit",limit);
    var where=kind switch{"customers"=>"c.SirketKodu=@company AND "+SqlAccessScope.Customer(q,context.Access,"c"),"species"=>"1=1",_=>throw new ArgumentException("Seçim türü geçersiz.")};
    // An empty search matches everything; otherwise it is a case-sensitivity-dependent substring
    // match on code and name, plus Ozelkod1 for customers.
    var table=kind=="customers"?"dbo.Cariler c":"dbo.MezbaaHayvanTurleri c";var key=kind=="customers"?"CariId":"Id";where+=" AND (@search=N'' OR CHARINDEX(@search,c.Kodu)>0 OR CHARINDEX(@search,c.Adi)>0"+(kind=="customers"?" OR CHARINDEX(@search,c.Ozelkod1)>0":"")+")";
    q.CommandText="SELECT c."+key+" id,c.Kodu code,c.Adi name,"+(kind=="customers"?"c.Ozelkod1":"CAST(NULL AS nvarchar(1))")+$" butcher,COUNT(*) OVER() totalCount FROM {table} WHERE {where} ORDER BY c.Kodu,c.{key} OFFSET @offset ROWS FETCH NEXT @limit ROWS ONLY";
    // COUNT(*) OVER() gives the total before paging. Example: offset 0, 20 rows, total 45 gives
    // hasMoreItems true because 20 < 45. An empty page reports the offset itself as the total.
    var rows=await MaterialService.Read(q,ct);return new{items=rows,totalCount=rows.Count==0?offset:Convert.ToInt32(rows[0]["totalCount"]),hasMoreItems=rows.Count>0&&offset+rows.Count<Convert.ToInt32(rows[0]["totalCount"])};
  }
  internal async Task<object> Save(SlaughterAnimalWrite input,CancellationToken ct)
  {
    // Rejects a form opened under a different user or company before any database work is done.
    if(input.Scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.",409);SlaughterAnimalRules.Validate(input);int previous=0;
    // Serializable isolation together with the locked reads below makes the version check, lookups
    // and write one atomic step.
    using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
    // Id 0 means create. A replayed create commits and returns the earlier id without writing
    // again. An edit must present the version read by Card, otherwise it gets a 409.
    var creating=input.Id==0;if(creating&&await Replay(input,tx,ct) is {} replay){previous=replay;await tx.CommitAsync(ct);return new{ok=true,id=previous,replayed=true};}var row=creating?new Dictionary<string,object?>():await Raw(input.Id,tx,ct);if(!creating&&SectoralDefinitionStore.Version(row)!=input.Version)throw new CardRuleException("Hayvan kaydı başka işlemde değişmiş. Formu yeniden açın.",409);
    // Species marked AdetSifirGecemez refuse a count of 0.
    var species=(await SqlRowReader.Read(connection,tx,"SELECT Id,Adi,AdetSifirGecemez FROM dbo.MezbaaHayvanTurleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id",timeout,ct,("@id",input.SpeciesId))).SingleOrDefault()??throw new CardRuleException("Hayvan cinsi bulunamadı.",400);if(species.GetValueOrDefault("AdetSifirGecemez") is true&&input.Count==0)throw new CardRuleException("Küçükbaş Adet Sıfır Geçemez!",400);
    // The timestamp uses Turkey local time. The ear tag fills both KupeNo and ResmiBarkodNo.
    var now=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time");var values=new Dictionary<string,object?>{["BarkodNo"]=input.Barcode,["KupeNo"]=input.EarTag,["ResmiBarkodNo"]=input.EarTag,["TurId"]=input.SpeciesId,["Tur"]=species["Adi"],["BesiciAdiSoyadi"]=input.BreederName,["BesiciTckNo"]=input.BreederIdentity,["BesiciIsletmeNo"]=input.BreederBusiness,["SicakTartimKg"]=input.Gross,["KucukbasAdet"]=input.Count};
    // New records start with every status flag false and an empty customer. Every edit stamps the
    // weighing as done by this user now.
    if(creating){values["SirketKodu"]=context.Company;values["GirisTarihi"]=input.EntryDate!.Value.ToDateTime(TimeOnly.MinValue);values["ResmiGirisTarihi"]=input.OfficialEntryDate?.ToDateTime(TimeOnly.MinValue);foreach(var name in new[]{"TartimYapildi","KesimYapildi","SevkEdildi","Depolandi"})values[name]=false;values["CariId"]=0;values["CariKodu"]="";values["CariAdi"]="";values["CariKasapNoOzelKod1"]="";}else{values["TartimYapildi"]=true;values["TartimYapanKullId"]=context.UserId;values["TartimZamani"]=now;}
    // Net weight is recomputed only on edits when asked, when the animal is fatty, or when gross
    // or fat changed; example: stored 240 kg, input 250 kg triggers it. Otherwise the stored net
    // is kept, which is 0 for new records.
    var recalculate=input.Recalculate||input.Fat||input.Gross!=Convert.ToDecimal(row.GetValueOrDefault("SicakTartimKg")??0)||input.Fat!=(row.GetValueOrDefault("HayvanYagli") is true);values["SicakTartimKgNet"]=!creating&&recalculate?SlaughterAnimalRules.Net(input.Gross,input.Fat,Rate(await Parameters(tx,ct))):row.GetValueOrDefault("SicakTartimKgNet")??0m;
    // A customer outside the company or access scope raises access denied. With CustomerId 0, the
    // customer columns are left out of values on edit.
    if(input.CustomerId>0){using var q=new SqlCommand("",connection,tx){CommandTimeout=timeout};q.Parameters.AddWithValue("@company",context.Company);q.Parameters.AddWithValue("@id",input.CustomerId);q.CommandText="SELECT c.CariId,c.Kodu,c.Adi,c.Ozelkod1 FROM dbo.Cariler c WITH(UPDLOCK,HOLDLOCK) WHERE c.CariId=@id AND c.SirketKodu=@company AND "+SqlAccessScope.Customer(q,context.Access,"c");var customer=(await MaterialService.Read(q,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();values["CariId"]=customer["CariId"];values["CariKodu"]=customer["Kodu"];values["CariAdi"]=customer["Adi"];values["CariKasapNoOzelKod1"]=customer["Ozelkod1"];}
    // Only on edit: an index inside the name list writes both code and text. -1 leaves the stored
    // state alone. Any other value must equal the stored code, with NULL read as -1, or a 409 is
    // raised.
    foreach(var(codeName,nameName,selected,names)in new[]{("KesimSonrasiVeterinerKontrolDurumKodu","KesimSonrasiVeterinerKontrolDurum",input.General,SlaughterReportRules.GeneralNames),("KesimSonrasiVeterinerKontrolSakatatDurumKodu","KesimSonrasiVeterinerKontrolSakatatDurum",input.Offal,SlaughterReportRules.OffalNames)})if(!creating){var state=SlaughterAnimalRules.State(names,selected,row.GetValueOrDefault(codeName),row.GetValueOrDefault(nameName));if(selected>=0&&selected<names.Length){values[codeName]=selected;values[nameName]=state;}else if(selected!=-1&&Convert.ToInt32(row.GetValueOrDefault(codeName)??-1)!=selected)throw new CardRuleException("Veteriner durumu değişmiş.",409);}
    // An edit of a record stored as not slaughtered marks it slaughtered automatically; on create
    // the empty row gives null, so this is skipped.
    if(row.GetValueOrDefault("KesimYapildi") is false){values["KesimYapildi"]=true;values["KesimYapanKullId"]=context.UserId;values["KesimZamani"]=now;values["KesimYapanKullaniciAdiSoyadi"]="Düzeltmeden Oto Kesim · "+context.UserName+" · Web App";}
    // Values are checked against the live table schema before writing; the writer returns the
    // saved Id, which is new when Id was 0.
    SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,"MezbaaHayvanlar",timeout,ct),values,creating);var savedId=await SqlRecordWriter.Write(connection,tx,"MezbaaHayvanlar","Id",input.Id,values,timeout,ct);
    // The receipt and digest appended on creates are what Replay matches on a retry.
    var detail=ErpBusinessLog.Card(input.EarTag,Convert.ToString(species["Adi"]));if(creating)detail+=" · "+CreationReceipt(input)+" · "+CreationDigest(input);await ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,17,2,savedId,"Hayvan Kaydı · "+(creating?"Ekle":"Düzenle"),creating,ct,details:detail);
    await tx.CommitAsync(ct);return new{ok=true,id=savedId,replayed=false};
  }
}
