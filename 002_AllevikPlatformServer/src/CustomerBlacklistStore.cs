/*
 * Keeps a per-company customer blacklist table in SQL Server in step with overdue cheques, notes
 * and open account debt, and lets an admin release a listed customer for a grace period. Evaluate
 * and Release each open a serializable transaction on the shared connection, which must already be
 * open. Each then takes a company-wide application lock and reads blacklist rows with update locks
 * before writing. All state changes are written to the audit table inside the same transaction,
 * and every timestamp comes from Now.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class CustomerBlacklistStore(SqlConnection c,string company,int timeout){
 /// <summary>
 /// Holds the seven keys that Policy reads, so any row passed to Policy must contain each of them
 /// or the dictionary indexer throws.
 /// </summary>
 internal const string PolicyColumns="WebKaraListeCekAktif,WebKaraListeSenetAktif,WebKaraListeAcikVadeAktif,WebKaraListeCekGun,WebKaraListeSenetGun,WebKaraListeAcikVadeGun,WebKaraListeInisiyatifGun";
 internal static DateTime Now()=>TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Europe/Istanbul").DateTime;
 /// <summary>
 /// Turns off each check whose flag column is empty, and takes day limits from
 /// CustomerBlacklistCompanyFields.Days when their column is empty.
 /// </summary>
 internal static CustomerBlacklistPolicy Policy(IReadOnlyDictionary<string,object?>r)=>new(
  Convert.ToBoolean(PolicyValue(r,"WebKaraListeCekAktif",false)),Convert.ToBoolean(PolicyValue(r,"WebKaraListeSenetAktif",false)),Convert.ToBoolean(PolicyValue(r,"WebKaraListeAcikVadeAktif",false)),
  Convert.ToInt32(PolicyValue(r,"WebKaraListeCekGun",CustomerBlacklistCompanyFields.Days["WebKaraListeCekGun"])),Convert.ToInt32(PolicyValue(r,"WebKaraListeSenetGun",CustomerBlacklistCompanyFields.Days["WebKaraListeSenetGun"])),
  Convert.ToInt32(PolicyValue(r,"WebKaraListeAcikVadeGun",CustomerBlacklistCompanyFields.Days["WebKaraListeAcikVadeGun"])),Convert.ToInt32(PolicyValue(r,"WebKaraListeInisiyatifGun",CustomerBlacklistCompanyFields.Days["WebKaraListeInisiyatifGun"])));
 /// <summary>
 /// Treats both C# null and DBNull as empty; a missing key still throws.
 /// </summary>
 static object PolicyValue(IReadOnlyDictionary<string,object?>row,string key,object fallback)=>row[key] is null or DBNull?fallback:row[key]!;
 /// <summary>
 /// The lock is owned by the transaction, so commit or rollback releases it; after waiting 10
 /// seconds, a negative result raises error 51000 and aborts the caller.
 /// </summary>
 internal async Task Lock(SqlTransaction tx,CancellationToken ct){using var q=new SqlCommand(
  "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=10000; IF @r<0 THROW 51000,N'Kara liste kontrolü başka bir işlemde sürüyor.',1;",c,tx){CommandTimeout=timeout};q.Parameters.AddWithValue("@resource","Web App:CustomerBlacklist:"+company);await q.ExecuteNonQueryAsync(ct);}
 Task<List<Dictionary<string,object?>>>Rows(SqlTransaction tx,string sql,CancellationToken ct,params(string,object?)[]args)=>SqlRowReader.Read(c,tx,sql,timeout,ct,args);
 /// <summary>
 /// Null argument values are sent as DBNull, so optional audit fields become SQL NULL.
 /// </summary>
 async Task Execute(SqlTransaction tx,string sql,CancellationToken ct,params(string,object?)[]args){using var q=new SqlCommand(sql,c,tx){CommandTimeout=timeout};foreach(var(k,v)in args)q.Parameters.AddWithValue(k,v??DBNull.Value);await q.ExecuteNonQueryAsync(ct);}
 internal async Task Audit(SqlTransaction tx,int id,string action,string reason,DateTime?until,int?actor,string name,DateTime now,CancellationToken ct)=>await Execute(tx,"INSERT dbo.WebCustomerBlacklistAudit(SirketKodu,CariId,At,Action,Reason,GraceUntil,UserId,UserName,Source) VALUES(@company,@id,@now,@action,@reason,@until,@actor,@name,N'Web App')",ct,("@company",company),("@id",id),("@now",now),("@action",action),("@reason",reason),("@until",until),("@actor",actor),("@name",name+" · Web App"));
 /// <summary>
 /// Validates the policy before any transaction starts; disposing an uncommitted SqlTransaction in
 /// finally rolls it back; returns the number of audited transitions.
 /// </summary>
 internal async Task<int> Evaluate(CustomerBlacklistPolicy policy,CancellationToken ct){policy.Validate();var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);try{await Lock(tx,ct);var now=Now();var reasons=new Dictionary<int,SortedSet<string>>();
  // Checks cheques first, then notes, skipping each kind whose flag is off.
  foreach(var note in new[]{false,true}) if(note?policy.Notes:policy.Cheques){var days=note?policy.NoteDays:policy.ChequeDays;
   // Only notes have partial collections; cheques use a zero constant so the same remaining-amount
   // filter applies to both.
   var tahsil=note?"COALESCE(s.ParcaliTahsilati,0)":"CAST(0 AS decimal(28,8))";
   // Example: Vade 1 March, today 11 March, days 10 gives DATEDIFF 10, so the row qualifies; with
   // days 0, the item must still be at least one day past due.
   var rows=await Rows(tx,$"SELECT s.VerenCariId,s.Durumu,s.Vade,s.Tutar,{tahsil} ParcaliTahsilati FROM dbo.{(note?"Senetler":"Cekler")} s JOIN dbo.Cariler CAR ON CAR.CariId=s.VerenCariId AND CAR.SirketKodu=s.SirketKodu WHERE s.SirketKodu=@company AND s.Tur=1 AND s.Tutar-({tahsil})>0 AND (s.Durumu IN(4,5{(note?",7":"")}) OR (DATEDIFF(day,s.Vade,@today)>0 AND DATEDIFF(day,s.Vade,@today)>=@days))",ct,("@company",company),("@today",now.Date),("@days",days));
   // AddReason drops a null reason from CustomerBlacklistRules.Reason.
   foreach(var r in rows)AddReason(Convert.ToInt32(r["VerenCariId"]),CustomerBlacklistRules.Reason(policy,new(note,Convert.ToInt32(r["Durumu"]),r["Vade"] as DateTime?,Convert.ToDecimal(r["Tutar"]??0),Convert.ToDecimal(r["ParcaliTahsilati"]??0)),now),reasons);}
  if(policy.OpenDebt){var rows=await Rows(tx,"SELECT DISTINCT h.CariId FROM dbo.CariHareketleri h JOIN dbo.Cariler CAR ON CAR.CariId=h.CariId AND CAR.SirketKodu=h.SirketKodu WHERE h.SirketKodu=@company AND h.GirisCikisKodu<>0 AND h.Borc>0 AND h.AcikTutar>0 AND DATEDIFF(day,h.Vade,@today)>0 AND DATEDIFF(day,h.Vade,@today)>=@days",ct,("@company",company),("@today",now.Date),("@days",policy.DebtDays));foreach(var r in rows)AddReason(Convert.ToInt32(r["CariId"]),"Cari açık borç: "+policy.DebtDays+" gün sınırına ulaşan ödenmemiş vade",reasons);}
  // ToDictionary throws if a CariId appears twice for the company.
  var existing=(await Rows(tx,"SELECT CariId,Listed,Reason,GraceUntil FROM dbo.WebCustomerBlacklist WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company",ct,("@company",company))).ToDictionary(r=>Convert.ToInt32(r["CariId"]));int changed=0;
  // The union also revisits stored customers who no longer have any current reason.
  foreach(var id in reasons.Keys.Union(existing.Keys))
  {existing.TryGetValue(id,out var row);var grace=row?.GetValueOrDefault("GraceUntil") as DateTime?;
   // Listing is sticky: a listed customer with no current reason stays listed and keeps the stored
   // reason, and only Release clears it.
   if(CustomerBlacklistRules.GraceActive(grace,now))continue;var effective=reasons.TryGetValue(id,out var set)?string.Join("; ",set):"";var wasListed=row!=null&&Convert.ToBoolean(row["Listed"]);var listed=wasListed||effective.Length>0;if(effective.Length==0&&wasListed)effective=Convert.ToString(row!["Reason"])??"";
   // A grace value that reaches this point has expired, so clearing it counts as a transition.
   var transition=row==null||wasListed!=listed||Convert.ToString(row["Reason"])!=effective||grace.HasValue;
   if(row==null)await Execute(tx,"INSERT dbo.WebCustomerBlacklist(SirketKodu,CariId,Listed,Reason,ListedAt,CheckedAt) VALUES(@company,@id,@listed,@reason,@now,@now)",ct,("@company",company),("@id",id),("@listed",listed),("@reason",effective),("@now",now));
   else await Execute(tx,"UPDATE dbo.WebCustomerBlacklist SET Listed=@listed,Reason=@reason,ListedAt=CASE WHEN Listed=0 AND @listed=1 THEN @now ELSE ListedAt END,CheckedAt=@now,GraceUntil=NULL WHERE SirketKodu=@company AND CariId=@id",ct,("@company",company),("@id",id),("@listed",listed),("@reason",effective),("@now",now));
   if(transition){changed++;await Audit(tx,id,listed?"Otomatik kara liste":"İnisiyatif sona erdi",effective,null,null,"Sistem",now,ct);}}await tx.CommitAsync(ct);return changed;}finally{tx.Dispose();}}
 /// <summary>
 /// Validates input before opening the transaction; an AddDays overflow past DateTime.MaxValue is
 /// reported as an argument error.
 /// </summary>
 internal async Task Release(int id,string version,int days,string note,int actor,string name,CancellationToken ct){if(days<0)throw new ArgumentException("İnisiyatif günü negatif olamaz.");if(string.IsNullOrWhiteSpace(note)||note.Length>1000)throw new ArgumentException("Çıkarma gerekçesini 1–1000 karakter ile girin.");var now=Now();DateTime until;try{until=now.AddDays(days);}catch(ArgumentOutOfRangeException){throw new ArgumentException("İnisiyatif süresi tarih sınırını aşıyor.");}
  // The row version is compared in Base64 for optimistic concurrency, and a missing, unlisted or
  // changed row fails with status 409.
  var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);try{await Lock(tx,ct);var rows=await Rows(tx,"SELECT Listed,Version FROM dbo.WebCustomerBlacklist WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@id",ct,("@company",company),("@id",id));var r=rows.SingleOrDefault();if(r==null||!Convert.ToBoolean(r["Listed"])||Convert.ToBase64String((byte[])r["Version"]!)!=version)throw new CardRuleException("Kara liste kaydı değişti. Listeyi yenileyin.",409,null);
 // Setting GraceUntil makes Evaluate skip this customer while GraceActive holds; for example, days
 // 3 protects the customer until now plus three days.
 await Execute(tx,"UPDATE dbo.WebCustomerBlacklist SET Listed=0,GraceUntil=@until,ReleasedAt=@now,ReleasedBy=@actor,ReleaseNote=@note WHERE SirketKodu=@company AND CariId=@id",ct,("@company",company),("@id",id),("@until",until),("@now",now),("@actor",actor),("@note",note.Trim()));
 await Audit(tx,id,"Admin çıkardı",note.Trim(),until,actor,name,now,ct);await tx.CommitAsync(ct);}finally{tx.Dispose();}}
 /// <summary>
 /// Ignores non-positive ids; the ordinal SortedSet removes duplicate reasons and fixes the join
 /// order.
 /// </summary>
 static void AddReason(int id,string? reason,Dictionary<int,SortedSet<string>>map){if(id<=0||reason==null)return;if(!map.TryGetValue(id,out var set))map[id]=set=new(StringComparer.Ordinal);set.Add(reason);}
}
