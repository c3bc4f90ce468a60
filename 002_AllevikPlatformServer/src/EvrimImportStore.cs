/*
 * Keeps Evrim import rows in dbo.EntegrasyonEvrimTemp for one company context, over a single
 * shared SqlConnection. Importing takes two calls: a preview parses the text, finds duplicates
 * among stored rows and earlier lines of the same text, and returns a protected hash; the execute
 * call rebuilds that hash and must match it before inserting. Assign and Delete depend on
 * Selection, which hashes the locked rows; both commands re-read those rows and refuse with 409 if
 * the hash differs. Every path except List fails when the SirketKodu column is missing, and write
 * paths run an optional reauthorize callback before committing.
 */
using System.Globalization;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
namespace Allevik.Platform.Server;
internal sealed class EvrimImportStore
{
 /// <summary>
 /// Shared state: the open connection, the company/user/scope context, the command timeout in
 /// seconds and the protector that seals preview tokens.
 /// </summary>
 SqlConnection cn;EvrimImportContext c;int t;IDataProtector p;
 public EvrimImportStore(SqlConnection connection,EvrimImportContext context,int timeout,IDataProtector protector){cn=connection;c=context;t=timeout;p=protector;}
 Task<List<Dictionary<string,object?>>> Read(SqlTransaction? tr,string sql,CancellationToken ct,params(string,object?)[] values)=>SqlRowReader.Read(cn,tr,sql,t,ct,values);
 /// <summary>
 /// Version stamp: uppercase hex SHA-256 of the JSON form, so any change in a serialized value,
 /// including scope, yields a different string.
 /// </summary>
 internal static string Hash(object? value)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
 internal async Task<bool> Ready(SqlTransaction? tr,CancellationToken ct)
 {var r=await Read(tr,"SELECT CASE WHEN COL_LENGTH('dbo.EntegrasyonEvrimTemp','SirketKodu') IS NULL THEN 0 ELSE 1 END ready",ct);return Convert.ToInt32(r.Single()["ready"])==1;}
 async Task DemandReady(SqlTransaction? tr,CancellationToken ct){if(!await Ready(tr,ct))throw new CardRuleException("Evrim şirket alanı kurulmamış. 035-EvrimCompany.sql uygulanmalıdır; eski kayıtlar otomatik atanmaz.",409);}
 internal async Task<object> List(CancellationToken ct)
 {
  var exists=await Ready(null,ct);
  // Without the column, List returns no rows and setup=true rather than throwing.
  var rows=exists?await Read(null,"SELECT * FROM dbo.EntegrasyonEvrimTemp WHERE SirketKodu=@company ORDER BY Id",ct,("@company",c.Company)):[];
  // Each row's version includes the scope, so a stamp taken under another scope never matches.
  return new{scope=c.Scope,setup=!exists,rows=rows.Select(r=>new{row=Exact(r),version=Hash(new{scope=c.Scope,row=r})})};
 }
 static Dictionary<string,object?> Exact(Dictionary<string,object?> row)=>AccountingVoucherStore.Exact(row);
 internal async Task<object> Run(EvrimImportCommand input,bool execute,CancellationToken ct,Func<CancellationToken,Task>? reauthorize=null)
 {
  var lines=EvrimImportRules.Parse(input.Text);
  // Serializable isolation keeps the key-range locks taken below until commit or rollback;
  // disposing without commit rolls everything back.
  await using var trn=await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);var tr=(SqlTransaction)trn;
  await DemandReady(tr,ct);
  var schema=await SqlRecordSchema.Read(cn,tr,"EntegrasyonEvrimTemp",t,ct);
  // Builds an empty session temp table with the table's column types plus PreviewRow; an earlier
  // copy on this connection is dropped first so staging starts empty.
  await using(var stage=new SqlCommand("IF OBJECT_ID('tempdb..#EvrimPreview') IS NOT NULL DROP TABLE #EvrimPreview; SELECT TOP(0) Tip,Tarih,FisNo,Tipi,Borc,Alacak,DosyaNo,CAST(0 AS int) PreviewRow INTO #EvrimPreview FROM dbo.EntegrasyonEvrimTemp",cn,tr){CommandTimeout=t})await stage.ExecuteNonQueryAsync(ct);
  var matches=new List<object>();int added=0,skipped=0;var inserts=new List<Dictionary<string,object?>>();
  foreach(var l in lines)
  {
   var values=new Dictionary<string,object?>{{"Tip",l.Type},{"DosyaNo",l.FileNumber},{"Tarih",l.Date},{"HesapNo",l.Account},{"FaturaNo",l.InvoiceNumber},{"FisNo",l.VoucherNumber},{"FisAciklama",l.Description},{"Tipi",l.Kind},{"Borc",l.Debit},{"Alacak",l.Credit},{"İsTakipKodu",l.TrackingCode},{"VergiNo",l.TaxNumber},{"Muhasebelesiti",false},{"SirketKodu",c.Company}};
   SqlRecordSchema.Validate(schema,values,true);
   // Amounts are converted through the column schema so the equality test compares values at the
   // stored precision.
   var debit=SqlRecordSchema.ComputedDecimal(schema,"Borc",l.Debit);var credit=SqlRecordSchema.ComputedDecimal(schema,"Alacak",l.Credit);
   var found=await Read(tr,"SELECT Id FROM dbo.EntegrasyonEvrimTemp WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Tip=@type AND Tarih=@date AND FisNo=@no AND Tipi=@kind AND Borc=@debit AND Alacak=@credit AND DosyaNo=@file UNION ALL SELECT -PreviewRow Id FROM #EvrimPreview WHERE Tip=@type AND Tarih=@date AND FisNo=@no AND Tipi=@kind AND Borc=@debit AND Alacak=@credit AND DosyaNo=@file ORDER BY Id",ct,("@company",c.Company),("@type",l.Type),("@date",l.Date),("@no",l.VoucherNumber),("@kind",l.Kind),("@debit",debit),("@credit",credit),("@file",l.FileNumber));
   matches.Add(new{row=l.Row,duplicate=found.Select(r=>r["Id"]).ToArray()});
   // Any match, stored or earlier in the text, skips the line; only unmatched lines go to inserts.
   if(found.Count>0)skipped++;
   else
   {
    added++;inserts.Add(values);
    // Staging the accepted line lets later identical lines in the same text detect it.
    await using var stageInsert=new SqlCommand("INSERT #EvrimPreview(Tip,Tarih,FisNo,Tipi,Borc,Alacak,DosyaNo,PreviewRow) VALUES(@type,@date,@no,@kind,@debit,@credit,@file,@row)",cn,tr){CommandTimeout=t};
    foreach((string k,object? v)in new(string,object?)[]{("@type",l.Type),("@date",l.Date),("@no",l.VoucherNumber),("@kind",l.Kind),("@debit",l.Debit),("@credit",l.Credit),("@file",l.FileNumber),("@row",l.Row)})stageInsert.Parameters.AddWithValue(k,v);
    await stageInsert.ExecuteNonQueryAsync(ct);
   }
  }
  // The stamp covers scope, parsed lines, duplicate results and the schema, so a change to any of
  // them invalidates an earlier preview.
  var version=Hash(new{scope=c.Scope,lines,matches,schema});
  if(!execute)
  {
   // Preview writes only to the temp table; the caller gets the sealed stamp and passes it back on
   // execute.
   var token=p.Protect(version);
   await trn.CommitAsync(ct);
   return new{scope=c.Scope,version=token,rows=lines.Select(l=>new{l.Row,l.Type,l.FileNumber,l.Date,l.Account,l.InvoiceNumber,l.VoucherNumber,l.Description,l.Kind,Debit=l.Debit.ToString(CultureInfo.InvariantCulture),Credit=l.Credit.ToString(CultureInfo.InvariantCulture),l.TrackingCode,l.TaxNumber}),added,skipped,message=$"{added} yeni, {skipped} kayıtlı satır."};
  }
  // A tampered or foreign token leaves old null, which fails the comparison below and gives 409
  // instead of a crypto error.
  string? old=null;try{old=p.Unprotect(input.Version);}catch(CryptographicException){}
  // Because duplicates are recomputed on execute, a row imported by someone else since the preview
  // changes matches and so the stamp.
  if(!input.Confirmed||input.Scope!=c.Scope||old!=version)throw new CardRuleException("Evrim verisi, kullanıcı/şirket veya önizleme değişti. Yeniden önizleyin.",409);
  foreach(var values in inserts)await SqlRecordWriter.Write(cn,tr,"EntegrasyonEvrimTemp","Id",0,values,t,ct);
  // The log entry is written only when at least one row was inserted.
  if(inserts.Count>0)await ErpBusinessLog.Write(cn,tr,t,c.Company,c.UserId,c.UserName,40,1,0,"Evrim havuz aktarımı",true,ct,false,null,$"{added} yeni, {skipped} kayıtlı satır.");
  // Reauthorization runs after the writes but before commit, so if it throws the inserts are
  // rolled back.
  if(reauthorize!=null)await reauthorize(ct);
  await trn.CommitAsync(ct);
  return new{added,skipped,message=$"{added} satır aktarıldı, {skipped} kayıtlı satır atlandı."};
 }
 internal async Task<object> Unassigned(CancellationToken ct)
 {
  // Only administrators may see rows whose company is null or empty.
  if(!c.Admin)throw new ErpAccessDeniedException();
  await DemandReady(null,ct);
  var rows=await Read(null,"SELECT * FROM dbo.EntegrasyonEvrimTemp WHERE ISNULL(SirketKodu,'')='' ORDER BY Id",ct);
  return new{scope=c.Scope,rows=rows.Select(r=>new{row=Exact(r),version=Hash(new{scope=c.Scope,row=r})})};
 }
 internal async Task<object> Assign(EvrimPoolCommand input,CancellationToken ct,Func<CancellationToken,Task>? reauthorize=null)
 {
  Validate(input);if(!c.Admin)throw new ErpAccessDeniedException();
  await using var trn=await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);var tr=(SqlTransaction)trn;
  await DemandReady(tr,ct);
  var rows=await Selected(tr,input.Ids,true,ct);
  // Rows come back ordered by Id, so the same rows hash the same as in Selection with
  // unassigned=true.
  if(input.Version!=Hash(new{scope=c.Scope,rows}))throw new CardRuleException("Atanacak Evrim kayıtları değişti. Seçimi yenileyin.",409);
  foreach(var row in rows)
  {
   var voucher=Convert.ToInt32(row.GetValueOrDefault("MuhasebeFisId")??0);
   if(voucher>0)
   {
    // A linked voucher must belong to the selected company and is locked so it cannot move during
    // assignment.
    var v=await Read(tr,"SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",voucher),("@company",c.Company));
    if(v.Count!=1)throw new CardRuleException("Evrim kaydının muhasebe bağlantısı seçili şirkete ait değil. Atama yapılmadı.",409);
    // Any detail line of that voucher with a null or different company blocks the assignment.
    var d=await Read(tr,"SELECT Id FROM dbo.MuhasebeFisDetaylari WITH(HOLDLOCK) WHERE FisId=@id AND (SirketKodu IS NULL OR SirketKodu<>@company)",ct,("@id",voucher),("@company",c.Company));
    if(d.Count>0)throw new CardRuleException("Muhasebe detaylarının şirketi uyuşmuyor. Atama yapılmadı.",409);
   }
   else if(row.GetValueOrDefault("Muhasebelesiti") is bool a&&a)
    throw new CardRuleException("Muhasebeleşmiş kaydın fiş bağlantısı eksik. Bağlantıyı düzeltmeden atama yapılamaz.",409);
   // The empty-company condition ensures a row assigned meanwhile updates zero rows and raises
   // 409.
   await using var cmd=new SqlCommand("UPDATE dbo.EntegrasyonEvrimTemp SET SirketKodu=@company WHERE Id=@id AND ISNULL(SirketKodu,'')=''",cn,tr){CommandTimeout=t};
   cmd.Parameters.AddWithValue("@company",c.Company);cmd.Parameters.AddWithValue("@id",row["Id"]);
   if(await cmd.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Evrim şirket ataması değişti.",409);
   await ErpBusinessLog.Write(cn,tr,t,c.Company,c.UserId,c.UserName,40,1,Convert.ToInt32(row["Id"]),"Evrim açık şirket ataması",false,ct,false,null,"Yönetici tarafından seçili şirkete atandı.");
  }
  if(reauthorize!=null)await reauthorize(ct);
  await trn.CommitAsync(ct);
  return new{message=$"{rows.Count} Evrim kaydı şirkete atandı."};
 }
 internal async Task<object> Selection(int[]? ids,bool unassigned,CancellationToken ct)
 {
  if(unassigned&&!c.Admin)throw new ErpAccessDeniedException();
  await using var trn=await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);var tr=(SqlTransaction)trn;
  await DemandReady(tr,ct);var rows=await Selected(tr,ids,unassigned,ct);
  await trn.CommitAsync(ct);
  return new{scope=c.Scope,ids,version=Hash(new{scope=c.Scope,rows}),count=rows.Count};
 }
 async Task<List<Dictionary<string,object?>>> Selected(SqlTransaction tr,int[]? ids,bool unassigned,CancellationToken ct)
 {
  // Ids must be 1–1000 distinct positive values; [5,5] or [0] are rejected.
  if(ids is null||ids.Length is<1or>1000||ids.Any(i=>i<=0)||ids.Distinct().Count()!=ids.Length)throw new ArgumentException("1–1000 farklı Evrim kaydı seçin.");
  var rows=await Read(tr,"SELECT * FROM dbo.EntegrasyonEvrimTemp WITH(UPDLOCK,HOLDLOCK) WHERE Id IN(SELECT value FROM "+SqlXmlList.Rows("@ids")+") AND "+(unassigned?"ISNULL(SirketKodu,'')=''":"SirketKodu=@company")+" ORDER BY Id",ct,("@ids",SqlXmlList.Serialize(ids)),("@company",c.Company));
  // Any id not found under the filter (other company, already assigned, deleted) gives access
  // denied without saying which one.
  if(rows.Count!=ids.Length)throw new ErpAccessDeniedException();
  return rows;
 }
 /// <summary>
 /// Scope must equal the context's and the request must be confirmed.
 /// </summary>
 void Validate(EvrimPoolCommand input){if(input.Scope!=c.Scope||!input.Confirmed)throw new ErpAccessDeniedException();}
 internal async Task<object> Delete(EvrimPoolCommand input,CancellationToken ct,Func<CancellationToken,Task>? reauthorize=null)
 {
  Validate(input);await using var trn=await cn.BeginTransactionAsync(IsolationLevel.Serializable,ct);var tr=(SqlTransaction)trn;
  await DemandReady(tr,ct);
  var rows=await Selected(tr,input.Ids,false,ct);
  if(input.Version!=Hash(new{scope=c.Scope,rows}))throw new CardRuleException("Evrim kayıtları değişti. Silme onayını yenileyin.",409);
  // Rows that are posted or linked to a voucher block the whole delete, not just themselves.
  if(rows.Any(r=>(r.GetValueOrDefault("Muhasebelesiti") is bool a&&a)||Convert.ToInt32(r.GetValueOrDefault("MuhasebeFisId")??0)>0))throw new CardRuleException("Muhasebe fişi oluşmuş Evrim kaydı silinemez.",409);
  foreach(var r in rows)
  {
   // The reference check runs per row inside the transaction, so a failure here also undoes
   // earlier deletes in this call.
   await SqlRecordReferenceGuard.DemandNone(cn,tr,t,"EntegrasyonEvrimTemp","Id",Convert.ToInt32(r["Id"]),[],(_,_,_)=>false,ct);
   await using var cmd=new SqlCommand("DELETE dbo.EntegrasyonEvrimTemp WHERE Id=@id AND SirketKodu=@company",cn,tr){CommandTimeout=t};
   cmd.Parameters.AddWithValue("@id",r["Id"]);cmd.Parameters.AddWithValue("@company",c.Company);
   if(await cmd.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Evrim kaydı değişti.",409);
   // The logged amount is Borc plus Alacak with nulls as 0; e.g. 150 and 0 record 150.
   await ErpBusinessLog.Write(cn,tr,t,c.Company,c.UserId,c.UserName,40,1,Convert.ToInt32(r["Id"]),"Evrim havuz kaydı silme",false,ct,true,null,ErpBusinessLog.Document(r["Tarih"],r["FisNo"],"Evrim · "+r["Tipi"],Convert.ToDecimal(r["Borc"]??0)+Convert.ToDecimal(r["Alacak"]??0),null,null,null,r["FisAciklama"],"Tutar (TL)"));
  }
  if(reauthorize!=null)await reauthorize(ct);
  await trn.CommitAsync(ct);
  return new{message=$"{rows.Count} Evrim kaydı silindi."};
 }
}
