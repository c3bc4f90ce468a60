/*
 * Splits one live bank transaction into several per-customer bank vouchers, and reads such a split
 * back, each inside its own serializable transaction. ReadSplitPlan checks the live row, the
 * submitted parts and any earlier split records, collects the customer and project rows and
 * possible duplicate movements, and hashes all of it into a version string. SplitOpen feeds the
 * split form, SplitPreview returns that version with its warnings, and SplitSave recomputes the
 * plan and proceeds only if the client echoes the same version. SplitDetails re-verifies every
 * stored part against its bank and customer movements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
namespace Allevik.Platform.Server;
internal sealed partial class BankLiveStore
{
 /// <summary>
 /// Runs inside the caller's transaction, so rows it reads with UPDLOCK/HOLDLOCK stay locked until
 /// the caller commits or rolls back. Every failed check throws a 409 CardRuleException.
 /// </summary>
 private async Task<BankLiveStore.SplitPlan> ReadSplitPlan(BankLiveSplitRequest input, BankVoucherContext ctx, SqlTransaction t, CancellationToken ct)
 {
  // The request scope must equal both the context scope and the string built from the current
  // session's user, company and company id. A request prepared under another company or user
  // fails.
  if(input.Scope!=ctx.Scope||input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}") throw new Allevik.Platform.Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);
  var (live,account)=await LiveRow(input.Id,t,ct); SplitCurrency(live,account);
  // Rejects a row that is already matched, or whose posting version differs from the one the
  // client loaded.
  if(live.GetValueOrDefault("Eslendi") is true || I(live,"EslenenBankaFisId")>0 || I(live,"EslenenBankaHareketId")>0 || PostingVersion(live,account)!=input.Version) throw new Allevik.Platform.Application.CardRuleException("Canlı hareket veya banka hesabı değişti/eşlendi. Listeyi yenileyin.",409);
  // Any leftover split record for this live row blocks a new split. UPDLOCK/HOLDLOCK keeps other
  // transactions from inserting one until this transaction ends.
  var existing=await Rows(t,"SELECT Id FROM dbo.BankaEftHavaleParcalama WITH(UPDLOCK,HOLDLOCK) WHERE FisId=@id",ct,("@id",input.Id));
  if(existing.Count>0) throw new Allevik.Platform.Application.CardRuleException("Bu hareketin eski parçalama kayıtları var. Bağlantıları incelemeden yeni kayıt oluşturulamaz.",409);
  Allevik.Platform.Application.BankLiveSplitRules.Validate(N(live,"Tutar"),input.Parts,ctx.ProjectRequired);
  if(live.GetValueOrDefault("IslemZamaniDT") is not DateTime date) throw new Allevik.Platform.Application.CardRuleException("Kaynak hareket tarihi eksik.",409);
  var references=new List<Dictionary<string,object?>>(); var duplicates=new List<Dictionary<string,object?>>(); var warnings=new List<string>();
  // Schemas are read once, so each part's amount is checked against column limits before anything
  // is written.
  var partSchema=await SqlRecordSchema.Read(connection,t,"BankaEftHavaleParcalama",timeout,ct); var bankSchema=await SqlRecordSchema.Read(connection,t,"BankaHareketleri",timeout,ct);
  for(var index=0;index<input.Parts.Length;index++)
  {
   // The customer row joins references, so a change to it alters the plan version.
   var part=input.Parts[index]; var a=await SplitCustomer(part.CustomerId,ctx,t,true,ct); references.Add(a);
   // Only an active project (Durumu=0) of the current company is accepted. Otherwise access is
   // denied.
   if(part.ProjectId>0){var p=await Rows(t,"SELECT * FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company AND Durumu=0",ct,("@id",part.ProjectId),("@company",context.Company));references.Add(p.SingleOrDefault()??throw new ErpAccessDeniedException());}
   SqlRecordSchema.Validate(partSchema,new Dictionary<string,object?>{["DovizTutar"]=part.Amount}); SqlRecordSchema.Validate(bankSchema,new Dictionary<string,object?>{["Tutar"]=part.Amount,["DovizTutar"]=part.Amount});
   // Looks for existing movements in the same company, account, customer and type, on the same
   // calendar day, with the same project or none, and the same amount. Type is 4 when
   // TutarEksiArti is negative, else 2. A transaction at 14:30 searches from that day's midnight
   // up to, but not including, the next midnight.
   var q=await Rows(t,"SELECT * FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BankaId=@account AND CariId=@customer AND Turu=@type AND Tarih>=@start AND Tarih<@end AND (ProjeId=@project OR ProjeId IS NULL) AND Tutar=@amount ORDER BY ID",ct,("@company",context.Company),("@account",account.Id),("@customer",part.CustomerId),("@type",N(live,"TutarEksiArti")<0?4:2),("@start",date.Date),("@end",date.Date.AddDays(1)),("@project",part.ProjectId),("@amount",part.Amount));
   duplicates.AddRange(q);if(q.Count>0)warnings.Add($"{index+1}. parça: aynı gün/cari/hesap/proje/tutarda kayıt var.");
   // Flags repeats inside the request itself. For parts [A/0/100, A/0/100], the second part gets
   // the warning "2. parça".
   if(input.Parts.Take(index).Any(p=>p.CustomerId==part.CustomerId&&p.ProjectId==part.ProjectId&&p.Amount==part.Amount))warnings.Add($"{index+1}. parça: dağıtım içinde aynı cari/proje/tutarda başka parça var.");
  }
  // Hashes every input the save depends on, including the department and hidden default. Any
  // change between preview and save yields a different string.
  var version=CashCardStore.Version(new(){["source"]=PostingVersion(live,account),["parts"]=input.Parts,["references"]=references,["duplicates"]=duplicates,["projectRequired"]=ctx.ProjectRequired,["department"]=bulkDepartment,["hiddenDefault"]=ctx.HiddenDefault});
  return new(live,account,date,references,duplicates,warnings,version);
 }
 /// <summary>
 /// Checks only the matched flags, not the version, and returns the form data: amount, debit
 /// direction (negative TutarEksiArti), fixed TL currency, and the company's active projects.
 /// </summary>
 internal async Task<object> SplitOpen(int id,BankVoucherContext ctx,CancellationToken ct)
 {
  await using var t=connection.BeginTransaction(IsolationLevel.Serializable);
  var (live,account)=await LiveRow(id,t,ct);SplitCurrency(live,account);if(live.GetValueOrDefault("Eslendi") is true||I(live,"EslenenBankaFisId")>0||I(live,"EslenenBankaHareketId")>0)throw new Allevik.Platform.Application.CardRuleException("Eşlenmiş hareket yeniden parçalanamaz.",409);
  var projects=await Rows(t,"SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu,Id",ct,("@company",context.Company));
  await t.CommitAsync(ct);return new{id,scope=ctx.Scope,version=PostingVersion(live,account),date=live.GetValueOrDefault("IslemZamaniDT"),documentNo=Text(live,"IslemNo"),description=Text(live,"Aciklama"),amount=Exact(N(live,"Tutar")),currency="TL",rate="0",debit=N(live,"TutarEksiArti")<0,projectRequired=ctx.ProjectRequired,projects};
 }
 /// <summary>
 /// Writes nothing; the commit only ends the locking read. duplicate is true for any warning,
 /// including repeats inside the request.
 /// </summary>
 internal async Task<object> SplitPreview(BankLiveSplitRequest input,BankVoucherContext ctx,CancellationToken ct)
 {await using var t=connection.BeginTransaction(IsolationLevel.Serializable);var plan=await ReadSplitPlan(input,ctx,t,ct);await t.CommitAsync(ct);return new{version=plan.Version,warnings=plan.Warnings,duplicate=plan.Warnings.Count>0,target=Exact(N(plan.Live,"Tutar")),count=input.Parts.Length};}
 internal async Task<object> SplitSave(BankLiveSplitRequest input,BankVoucherContext ctx,CancellationToken ct)
 {
  // The plan is recomputed in the same transaction that writes, so its locks hold through every
  // insert below.
  await using var t=connection.BeginTransaction(IsolationLevel.Serializable);var plan=await ReadSplitPlan(input,ctx,t,ct);
  // The version must match the one the client got from SplitPreview.
  if(plan.Version!=input.PlanVersion)throw new Allevik.Platform.Application.CardRuleException("Parçalar, cari/proje veya mükerrer kayıt durumu değişti. Dağıtımı yeniden onaylayın.",409);
  if(plan.Warnings.Count>0&&!input.ConfirmDuplicate)throw new Allevik.Platform.Application.CardRuleException("Mükerrer parçalar için açık kullanıcı onayı gerekir.",409);
  // One GUID ties all parts together and is stored on the live row. SplitDetails later compares
  // each part against it.
  var department=bulkDepartment??throw new Allevik.Platform.Application.CardRuleException("Aktif bölüm seçilmedi.",409);var type=N(plan.Live,"TutarEksiArti")<0?4:2;var guid=Guid.NewGuid().ToString();var created=new List<object>();
  var last=0;int lastMove=0;
  foreach(var part in input.Parts)
  {
   var values=new Dictionary<string,object?>{["FisId"]=input.Id,["Guid"]=guid,["CariId"]=part.CustomerId,["ProjeId"]=part.ProjectId,["DovizTutar"]=part.Amount,["DovizTuru"]=1};
   SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,t,"BankaEftHavaleParcalama",timeout,ct),values,true);
   // The returned id is reported back in created.
   var partId=await SqlRecordWriter.Write(connection,t,"BankaEftHavaleParcalama","Id",0,values,timeout,ct);
   // Each part gets its own voucher number from the department's series for module 7 and this
   // type.
   var number=await BulkNumber(t,department,7,type,ct);
   var line=new BankVoucherLine(0,plan.Account.Id,part.CustomerId,0,1,1,part.Amount,part.Amount,0,0,0,1,1,0,part.ProjectId,0,null,Text(plan.Live,"Aciklama"),"","",0,0,0,0,0,true,false,0,0,0);
   var save=new BankVoucherSave(0,type,CashCardStore.Version(new()),ctx.Scope,department,number.Preview,number.Mode,number.Id,plan.Date,0,ctx.HiddenDefault,0,Text(plan.Live,"Aciklama"),"",Text(plan.Live,"IslemNo"),new(){line});
   // Saves the voucher inside the parent transaction t and keeps the returned voucher id in last.
   last=await new BankVoucherStore(connection,IntegrationContext(ctx),timeout,()=>{},null).Save(save,ct,parent:t,liveIntegration:true);
   // The new voucher must produce exactly one bank movement on this account, with the right
   // customer and amount and zero commission. CanliHareketId is then stamped with the live id,
   // which is how SplitDetails finds the parts.
   var rows=await Rows(t,"SELECT * FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND BankaFisId=@voucher AND BankaId=@bank",ct,("@company",context.Company),("@voucher",last),("@bank",plan.Account.Id));
   if(rows.Count!=1||I(rows[0],"CariId")!=part.CustomerId||N(rows[0],"Tutar")!=part.Amount||N(rows[0],"Komisyon")!=0)throw new Allevik.Platform.Application.CardRuleException("Oluşturulan parça hareketi doğrulanamadı.",409);lastMove=I(rows[0],"ID");await SqlRecordWriter.Write(connection,t,"BankaHareketleri","ID",lastMove,new(){["CanliHareketId"]=input.Id},timeout,ct);
   created.Add(new{partId,voucher=last,movement=lastMove});
  }
  // The live row is marked matched and points at the last part's voucher and movement. With three
  // parts, these are the ids from the third iteration, which SplitDetails checks near its end.
  var values2=new Dictionary<string,object?>{["Eslendi"]=true,["EslenenBankaFisId"]=last,["EslenenBankaHareketId"]=lastMove,["EslemeTuru"]=type,["EsleyenKullanici"]=context.UserName+" · Web App",["EslemeTarihi"]=DateTime.Now,["ParcaliEftHavale"]=true,["ParcaliEftGuid"]=guid};
  SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,t,"BankaHareketCanliTempOb",timeout,ct),values2);await SqlRecordWriter.Write(connection,t,"BankaHareketCanliTempOb","Id",input.Id,values2,timeout,ct);
  // If anything throws before this commit, disposing the uncommitted transaction rolls back all
  // parts together.
  await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,7,type,input.Id,"Parçalı canlı havale/EFT kaydı: "+input.Parts.Length+" parça · "+guid,true,ct);await t.CommitAsync(ct);
  return new{guid,count=input.Parts.Length,created};
 }
 internal async Task<object> SplitDetails(int id,BankVoucherContext ctx,CancellationToken ct)
 {
  await using var t=connection.BeginTransaction(IsolationLevel.Serializable);
  // A live row of another company is reported as access denied.
  var live=(await Rows(t,"SELECT * FROM dbo.BankaHareketCanliTempOb WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",context.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
  var account=(await Accounts(t,ct)).SingleOrDefault(a=>a.Id==I(live,"BankaHesapErpId"))??throw new ErpAccessDeniedException();
  SplitCurrency(live,account);
  // Requires the matched flag, the split flag and a GUID that parses.
  if(live.GetValueOrDefault("Eslendi") is not true||live.GetValueOrDefault("ParcaliEftHavale") is not true||!Guid.TryParse(Text(live,"ParcaliEftGuid"),out var guid))throw new Allevik.Platform.Application.CardRuleException("Parçalı eşleştirme ilişkisi bulunamadı.",409);
  var parts=await Rows(t,"SELECT * FROM dbo.BankaEftHavaleParcalama WITH(HOLDLOCK) WHERE FisId=@id ORDER BY Id",ct,("@id",id));
  // Loads the bank movements stamped with this live id, joined to their voucher headers. A missing
  // header leaves null fields, which fail the checks below.
  var links=await Rows(t,"SELECT h.*,b.SirketKodu WebVoucherCompany,b.BolumKodu WebVoucherDepartment,b.GizliBelge WebVoucherHidden,b.Durumu WebVoucherStatus,b.No WebVoucherNumber FROM dbo.BankaHareketleri h WITH(HOLDLOCK) LEFT JOIN dbo.BankaFisleri b ON b.ID=h.BankaFisId WHERE h.CanliHareketId=@id ORDER BY h.ID",ct,("@id",id));
  // Needs equal counts of parts and movements, the live GUID and currency 1 on every part, and
  // part amounts summing to the live amount. Live 300 with parts 100+200 passes; 100+150 fails.
  if(parts.Count==0||parts.Count!=links.Count||parts.Any(p=>Text(p,"Guid")!=Text(live,"ParcaliEftGuid")||I(p,"DovizTuru")!=1)||parts.Sum(p=>N(p,"DovizTutar"))!=N(live,"Tutar"))throw new Allevik.Platform.Application.CardRuleException("Parçaların tüm mali bağlantıları doğrulanamadı. Eski veya eksik parçalama kaydını inceleyin.",409);
  var items=new List<object>();var remaining=links.ToList();
  foreach(var part in parts)
  {
   // Pairs parts and movements one to one: each part takes the first unused movement with the same
   // customer, project and amount. Removing it stops two identical parts from claiming one
   // movement.
   var link=remaining.FirstOrDefault(h=>I(h,"CariId")==I(part,"CariId")&&I(h,"ProjeId")==I(part,"ProjeId")&&N(h,"Tutar")==N(part,"DovizTutar"))??throw new Allevik.Platform.Application.CardRuleException("Parça ile banka hareketi uyuşmuyor.",409);remaining.Remove(link);
   // Company, department permission and hidden-document permission are checked on both the
   // movement and its voucher.
   if(Text(link,"SirketKodu")!=context.Company||Text(link,"WebVoucherCompany")!=context.Company||!ctx.Department(link.GetValueOrDefault("BolumKodu"))||!ctx.Department(link.GetValueOrDefault("WebVoucherDepartment"))||((link.GetValueOrDefault("GizliBelge") is true||link.GetValueOrDefault("WebVoucherHidden") is true)&&!ctx.CanHidden))throw new ErpAccessDeniedException();
   // The live row's sign is applied to the part amount before the debit/credit comparison.
   if(I(link,"BankaId")!=account.Id||I(link,"Turu")!=I(live,"EslemeTuru")||I(link,"WebVoucherStatus")!=0||I(link,"HareketModul")!=7||I(link,"HareketBelgeId")!=I(link,"BankaFisId")||I(link,"DovizTuru")!=1||N(link,"DovizKuru")!=1||N(link,"Komisyon")!=0||!Allevik.Platform.Application.BankLiveMatchingRules.SameAmount(Math.Sign(N(live,"TutarEksiArti"))*N(part,"DovizTutar"),N(link,"Borc"),N(link,"Alacak"),N(link,"DovizTutar"),false,0))throw new Allevik.Platform.Application.CardRuleException("Parça fişinin tür/tutar/yön ilişkisi doğrulanamadı.",409);
   var customer=await SplitCustomer(I(part,"CariId"),ctx,t,false,ct);
   var project=I(part,"ProjeId")>0?(await Rows(t,"SELECT Adi FROM dbo.ProjeKodlari WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(part,"ProjeId")),("@company",context.Company))).SingleOrDefault():null;
   var move=await Rows(t,"SELECT * FROM dbo.CariHareketleri WITH(HOLDLOCK) WHERE HareketModul=7 AND HareketBelgeId=@id",ct,("@id",I(link,"ID")));
   // Each bank movement needs exactly one customer movement whose type is 70 plus the bank type,
   // for example 2 → 72 and 4 → 74, with debit and credit mirrored.
   if(move.Count!=1||move.Any(r=>Text(r,"SirketKodu")!=context.Company||I(r,"CariId")!=I(part,"CariId")||I(r,"Turu")!=70+I(link,"Turu")||I(r,"ProjeId")!=I(part,"ProjeId")||N(r,"Tutar")!=N(part,"DovizTutar")||N(r,"Borc")!=N(link,"Alacak")||N(r,"Alacak")!=N(link,"Borc")||I(r,"DovizTuru")!=1||N(r,"DovizKuru")!=1||N(r,"DovizTutar")!=N(part,"DovizTutar")))throw new Allevik.Platform.Application.CardRuleException("Parçanın cari hareket bağlantısı doğrulanamadı.",409);
   items.Add(new{id=I(part,"Id"),code=Text(customer,"Kodu"),name=Text(customer,"Adi"),project=project==null?"":Text(project,"Adi"),amount=Exact(N(part,"DovizTutar")),currency="TL",rate="0",voucher=I(link,"BankaFisId"),documentNo=Text(link,"WebVoucherNumber"),movement=I(link,"ID")});
  }
  // The live row's pointer must name one of the linked movements together with its voucher.
  if(!links.Any(h=>I(h,"ID")==I(live,"EslenenBankaHareketId")&&I(h,"BankaFisId")==I(live,"EslenenBankaFisId")))throw new Allevik.Platform.Application.CardRuleException("Kaynağın son parça işaretçisi uyuşmuyor.",409);
  await t.CommitAsync(ct);return new{id,guid=Text(live,"ParcaliEftGuid"),documentNo=Text(live,"IslemNo"),target=Exact(N(live,"Tutar")),items};
 }
 /// <summary>
 /// Result of ReadSplitPlan. Version is the hash that SplitPreview returns and SplitSave compares.
 /// </summary>
 internal sealed record SplitPlan(Dictionary<string,object?> Live,BankLiveBalanceRow Account,DateTime Date,List<Dictionary<string,object?>> References,List<Dictionary<string,object?>> Duplicates,List<string> Warnings,string Version);
}
