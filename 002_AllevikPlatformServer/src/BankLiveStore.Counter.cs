/*
 * Ties live bank-feed rows in BankaHareketCanliTempOb to existing records, each change running in
 * one serializable transaction. CashMatch links a live row to a cash document or removes that
 * link. CounterPreview lists the live rows that could be the other side of an inter-account EFT
 * voucher, and CounterMatch links the one the user picks. Both write paths first compare the
 * caller's scope string with the current user and company, then re-read the data under
 * UPDLOCK/HOLDLOCK and compare a version string the client received earlier, failing with 409 on
 * any drift. CounterGraphRead is the shared loader, and Accounts supplies the account rows and
 * their version strings.
 */
namespace Allevik.Platform.Server;
internal sealed partial class BankLiveStore
{
 public BankLiveStore(Microsoft.Data.SqlClient.SqlConnection connection,BankContext context,int timeout){this.connection=connection;this.context=context;this.timeout=timeout;}
 /// <summary>
 /// Links the live row to a cash document, or removes the link when input.Undo is set. The steps
 /// run in this order: scope check, locked reads, version check, state check, write, log, commit.
 /// </summary>
 internal async Task CashMatch(BankLiveCashMatchCommand input,CashWriteContext cashAccess,CancellationToken ct)
 {
  // The scope string has the same user:company:companyId shape that CounterPreview returns as
  // SessionToken, so a screen opened under another session is rejected.
  if(input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}")throw new Allevik.Platform.Application.CardRuleException("Kullanıcı/şirket değişti. Ekranı yenileyin.",409);
  using var t=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
  var(live,account)=await LiveRow(input.Id,t,ct);var links=await CashLinkRows(live,t,cashAccess,input.Undo,"",ct);
  // A document that is not among the rows CashLinkRows returns for this live row is reported as
  // access denied, not as a conflict.
  var cash=links.SingleOrDefault(r=>I(r,"ID")==input.CashDocumentId)??throw new ErpAccessDeniedException();
  // The version covers the live row, the cash document and the account, so a change to any of them
  // since selection fails with 409.
  if(CashLinkVersion(live,cash,account)!=input.Version)throw new Allevik.Platform.Application.CardRuleException("Canlı hareket, kasa fişi veya banka hesabı değişti. Yeniden seçin.",409);
  // Undo needs the row to be matched to exactly this cash document by type 70 or 71, with no bank
  // movement link, so a link made by another flow cannot be undone here. Otherwise the row must be
  // fully unmatched.
  if(input.Undo){if(!(live.GetValueOrDefault("Eslendi") is bool b&&b)||I(live,"EslenenBankaHareketId")>0||I(live,"EslemeTuru") is not (70 or 71)||I(live,"EslenenBankaFisId")!=input.CashDocumentId)throw new Allevik.Platform.Application.CardRuleException("Mevcut kasa fişi bağlantısı doğrulanamadı.",409);}
  else if(live.GetValueOrDefault("Eslendi") is bool cb&&cb||I(live,"EslenenBankaHareketId")>0||I(live,"EslenenBankaFisId")>0)throw new Allevik.Platform.Application.CardRuleException("Hareket zaten eşlenmiş.",409);
  // The match type is 71 when TutarEksiArti is positive and 70 otherwise, so -250 or 0 gives 70.
  // Undo clears the flag and resets the document id and type to 0.
  await SqlRecordWriter.Write(connection,t,"BankaHareketCanliTempOb","Id",input.Id,new Dictionary<string,object?>{["Eslendi"]=!input.Undo,["EslenenBankaFisId"]=input.Undo?0:input.CashDocumentId,["EslemeTuru"]=input.Undo?0:N(live,"TutarEksiArti")>0?71:70,["EsleyenKullanici"]=context.UserName+" · Web App",["EslemeTarihi"]=DateTime.Now},timeout,ct);
  // The log row is written inside the same transaction, so it exists only if the link change
  // commits.
  await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,module:7,program:0,recordId:input.Id,input.Undo?"Canlı banka mevcut kasa fişi eşleştirmesi kaldırıldı":"Canlı banka mevcut kasa fişi eşleştirildi",false,ct);
  // If anything throws before this point, disposing the uncommitted transaction rolls back every
  // write above.
  await t.CommitAsync(ct);
 }

 /// <summary>
 /// Original is the live row, Target is the voucher movement on the other account, Counter is that
 /// account, and Candidates are the unmatched live rows on it.
 /// </summary>
 sealed record CounterGraph(Dictionary<string,object?> Original,Dictionary<string,object?> Header,List<Dictionary<string,object?>> Movements,BankLiveBalanceRow Account,BankLiveBalanceRow Counter,Dictionary<string,object?> Target,List<Dictionary<string,object?>> Candidates);
 /// <summary>
 /// Checks that the live row's EFT voucher (match type 6) forms one consistent two-sided graph the
 /// user may see. It then collects the counter account's live rows that could be its other side.
 /// </summary>
 async Task<CounterGraph> CounterGraphRead(int id,Microsoft.Data.SqlClient.SqlTransaction t,CancellationToken ct)
 {
  var(original,account)=await LiveRow(id,t,ct);
  if(original.GetValueOrDefault("Eslendi") is not true||I(original,"EslemeTuru")!=6||I(original,"EslenenBankaFisId")<=0)throw new Allevik.Platform.Application.CardRuleException("Karşı hesap eşlemesi için önce bu hareketin hesaplar arası EFT olarak eşlenmiş olması gerekir.",409);
  int voucher=I(original,"EslenenBankaFisId");
  // UPDLOCK with HOLDLOCK keeps the voucher and its movements locked until commit, so a concurrent
  // matcher waits instead of reading stale rows.
  var header=(await Rows(t,"SELECT * FROM dbo.BankaFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ID=@id",ct,("@company",context.Company),("@id",voucher))).SingleOrDefault()??throw new ErpAccessDeniedException();
  // The header must be type 6, status 0 and not hidden, and unrestricted users skip the department
  // check.
  if(!(I(header,"Turu")==6&&I(header,"Durumu")==0&&(header.GetValueOrDefault("GizliBelge") is not true&&(context.Access.Unrestricted||context.Access.Departments.Contains(Convert.ToString(header.GetValueOrDefault("BolumKodu")))))))throw new ErpAccessDeniedException();
  var movements=await Rows(t,"SELECT h.*,c.YetkiKodu WebCustomerCode,c.CariId WebCustomerId,c.BolumKodu WebCustomerDepartment,c.Turu WebCustomerType\r\nFROM dbo.BankaHareketleri h WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu\r\nWHERE h.BankaFisId=@id ORDER BY h.ID",ct,("@id",voucher));
  // Movements are selected by voucher id alone, so the company and the other rules are checked
  // here. A single failing movement denies the whole graph.
  if(movements.Any(r=>!(Convert.ToString(r.GetValueOrDefault("SirketKodu"))==context.Company&&I(r,"HareketModul")==7&&I(r,"HareketBelgeId")==voucher&&I(r,"Turu")==6&&r.GetValueOrDefault("GizliBelge") is not true&&TargetAllowed(r))))throw new ErpAccessDeniedException();
  var are=movements.Where(r=>I(r,"BankaId")==account.Id).ToArray();var others=movements.Where(r=>I(r,"BankaId")!=account.Id).ToArray();
  // There must be exactly one movement on each side, and the two links must point at each other.
  // For example, two movements on the original account fail this check.
  if(are.Length!=1||others.Length!=1||I(original,"EslenenBankaHareketId")!=I(are[0],"ID")||I(are[0],"CanliHareketId")!=id)throw new Allevik.Platform.Application.CardRuleException("Fişin asıl ve karşı hareket ilişkisi tekil ve karşılıklı doğrulanamadı.",409);
  // Accounts is filtered by store.CanAccess, so a counter account the user cannot access is
  // treated as access denied.
  var counter=(await Accounts(t,ct)).SingleOrDefault(a=>a.Id==I(others[0],"BankaId"))??throw new ErpAccessDeniedException();
  if(original.GetValueOrDefault("IslemZamaniDT") is not DateTime originalDate)throw new Allevik.Platform.Application.CardRuleException("Asıl hesap hareketinin tarihi boş.",409);
  // The sign of TutarEksiArti gives the direction. Only when the amount is zero does
  // BankLiveCounterRules.Direction also consult AlacakBorc.
  int originalDirection=Math.Sign(N(original,"TutarEksiArti"));if(originalDirection==0)originalDirection=Allevik.Platform.Application.BankLiveCounterRules.Direction(Convert.ToString(original.GetValueOrDefault("AlacakBorc")),N(original,"TutarEksiArti"));
  if(originalDirection==0)throw new Allevik.Platform.Application.CardRuleException("Asıl hareketin yönü doğrulanamadı; karşı hareketi güvenle eşlemek için kayıtları inceleyin.",409);
  // The window runs from the day before to the end of the day after. An original on the 10th
  // searches from the 9th 00:00 up to, but not including, the 12th 00:00. SQL narrows by
  // AlacakBorc in either case, then Direction must be exactly opposite to the original's.
  var candidates=(await Rows(t,"SELECT * FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BankaHesapErpId=@account AND Id<>@original AND ISNULL(Eslendi,0)=0 AND ISNULL(IptalEdildi,0)=0 AND IslemZamaniDT>=@start AND IslemZamaniDT<@end AND (AlacakBorc=@direction OR AlacakBorc=LOWER(@direction)) ORDER BY IslemZamaniDT,Id",ct,
   ("@company",context.Company),("@account",counter.Id),("@original",id),("@start",originalDate.Date.AddDays(-1)),("@end",originalDate.Date.AddDays(2)),("@direction",originalDirection<0?"A":"B")))
   .Where(r=>Allevik.Platform.Application.BankLiveCounterRules.Direction(Convert.ToString(r.GetValueOrDefault("AlacakBorc")),N(r,"TutarEksiArti"))==-originalDirection).ToList();
  return new(original,header,movements,account,counter,others[0],candidates);
 }
 static decimal CounterAmount(Dictionary<string,object?> row)=>Allevik.Platform.Application.BankLiveCounterRules.Amount(row.GetValueOrDefault("Tutar") as decimal?,row.GetValueOrDefault("TutarEksiArti") as decimal?);
 /// <summary>
 /// Compares the candidate's amount with the original's. The original's absolute Tutar is passed as
 /// a third input whose use lies in BankLiveCounterRules.
 /// </summary>
 static bool CounterSame(CounterGraph graph,Dictionary<string,object?> row)=>Allevik.Platform.Application.BankLiveCounterRules.Same(CounterAmount(row),CounterAmount(graph.Original),Math.Abs(N(graph.Original,"Tutar")));
 /// <summary>
 /// A change to the original, the header, any movement (joined in ID order), either account or the
 /// candidate changes this string.
 /// </summary>
 static string CounterVersion(CounterGraph graph,Dictionary<string,object?> candidate)=>CashCardStore.Version(new(){["original"]=CashCardStore.Version(graph.Original),["header"]=CashCardStore.Version(graph.Header),["movements"]=string.Join('|',graph.Movements.Select(CashCardStore.Version)),["account"]=graph.Account.Version,["counterAccount"]=graph.Counter.Version,["candidate"]=CashCardStore.Version(candidate)});
 /// <summary>
 /// Runs inside a serializable transaction only to read a consistent, locked graph. The commit
 /// writes nothing and releases the locks.
 /// </summary>
 internal async Task<object> CounterPreview(int id,CancellationToken ct)
 {
  using var t=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
  var graph=await CounterGraphRead(id,t,ct);
  // Direction below zero fills Debit, above zero fills Credit, and zero leaves both at 0.
  // PartialEft is always false here.
  var items=graph.Candidates.Select(row=>new{Id=I(row,"Id"),Date=row.GetValueOrDefault("IslemZamaniDT"),No=CounterText(row,"IslemNo","MakbuzNo"),Description=CounterText(row,"Aciklama","IslemAciklama"),Amount=CounterAmount(row),Debit=Allevik.Platform.Application.BankLiveCounterRules.Direction(Convert.ToString(row.GetValueOrDefault("AlacakBorc")),N(row,"TutarEksiArti"))<0?CounterAmount(row):0m,Credit=Allevik.Platform.Application.BankLiveCounterRules.Direction(Convert.ToString(row.GetValueOrDefault("AlacakBorc")),N(row,"TutarEksiArti"))>0?CounterAmount(row):0m,Currency=row.GetValueOrDefault("ParaBirimi"),Iban=row.GetValueOrDefault("KarsiHesapIBAN"),PartialEft=false,AmountSame=CounterSame(graph,row),Version=CounterVersion(graph,row)}).ToArray();
  await t.CommitAsync(ct);
  // The original's Debit and Credit come straight from the sign of TutarEksiArti, not from
  // Direction, so a zero amount shows 0 in both.
  return new{OriginalId=id,SessionToken=$"{context.UserId}:{context.Company}:{context.CompanyId}",ErpAccount=graph.Account.Code+" "+graph.Account.Name,CounterAccount=graph.Counter.Code+" "+graph.Counter.Name,OriginalAmount=CounterAmount(graph.Original),Currency=graph.Original.GetValueOrDefault("ParaBirimi"),OriginalDate=graph.Original.GetValueOrDefault("IslemZamaniDT"),OriginalNo=CounterText(graph.Original,"IslemNo","MakbuzNo"),OriginalDescription=CounterDescription(graph.Original),Debit=N(graph.Original,"TutarEksiArti")<0?Math.Abs(N(graph.Original,"TutarEksiArti")):0,Credit=N(graph.Original,"TutarEksiArti")>0?N(graph.Original,"TutarEksiArti"):0,Candidates=items};
 }
 internal async Task CounterMatch(BankLiveCounterCommand input,CancellationToken ct)
 {
  if(input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}")throw new Allevik.Platform.Application.CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);
  using var t=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
  var graph=await CounterGraphRead(input.Id,t,ct);
  // A candidate that has since been matched, cancelled or moved out of the window or direction is
  // no longer in the list.
  var candidate=graph.Candidates.SingleOrDefault(r=>I(r,"Id")==input.CounterId)??throw new Allevik.Platform.Application.CardRuleException("Karşı hareket artık uygun değil. Listeyi yenileyin.",409);
  if(CounterVersion(graph,candidate)!=input.Version)throw new Allevik.Platform.Application.CardRuleException("Asıl/karşı hareket, hesap veya fiş değişti. Önizlemeyi yenileyin.",409);
  if(!CounterSame(graph,candidate)&&!input.ConfirmDifferentAmount)throw new Allevik.Platform.Application.CardRuleException("Karşı hareket tutarı farklı. Farkı görüp açıkça onaylayın.",409);
  if(candidate.GetValueOrDefault("ParcaliEftHavale") is true||!string.IsNullOrWhiteSpace(Convert.ToString(candidate.GetValueOrDefault("ParcaliEftGuid"))))throw new Allevik.Platform.Application.CardRuleException("Parçalı hareketin ilgili eşleştirme akışını kullanın.",409);
  // Both currencies are normalized first. The account side uses the code looked up from
  // Dovizturleri in Accounts.
  if(CounterCurrency(candidate)!=CounterCurrency(new(){["ParaBirimi"]=graph.Counter.Currency}))throw new Allevik.Platform.Application.CardRuleException("Karşı hareketin dövizi banka hesabıyla uyuşmuyor.",409);
  bool graphAlreadyLinked=I(candidate,"EslenenBankaHareketId")>0||I(candidate,"EslenenBankaFisId")>0||I(graph.Target,"CanliHareketId")>0;
  // Any other matched live row already pointing at the target movement also counts as an existing
  // link.
  if(!graphAlreadyLinked){var other=await Rows(t,"SELECT Id FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Eslendi=1 AND EslenenBankaHareketId=@id",ct,("@company",context.Company),("@id",I(graph.Target,"ID")));if(other.Count>0)graphAlreadyLinked=true;}
  if(graphAlreadyLinked)throw new Allevik.Platform.Application.CardRuleException("Karşı hareket veya ERP hareketi başka bir kayıtla eşlenmiş.",409);
  // Each available date (live date, voucher date, target date) is checked against lock periods for
  // module 7 or -1, both bounds inclusive. Non-DateTime values are skipped.
  foreach(DateTime date in new object?[]{graph.Original.GetValueOrDefault("IslemZamaniDT"),graph.Header.GetValueOrDefault("Tarih"),graph.Target.GetValueOrDefault("Tarih")}.OfType<DateTime>())
   if((await Rows(t,$"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,7) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",context.Company),("@date",date))).Count>0)
    throw new Allevik.Platform.Application.CardRuleException("Banka tarihi kilitli dönemdedir.",409);
  await WriteLink(t,candidate,graph.Target,false,ct);
  await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,module:7,program:6,recordId:input.CounterId,CounterSame(graph,candidate)?"Hesaplar arası karşı canlı hareket eşleştirildi":"Hesaplar arası karşı canlı hareket tutar farkı kullanıcı onayıyla eşleştirildi",false,ct);
  await t.CommitAsync(ct);
 }
 static string CounterCurrency(Dictionary<string,object?> row)=>Allevik.Platform.Application.BankLiveMatchingRules.NormalizeCurrency(Convert.ToString(row.GetValueOrDefault("ParaBirimi")));
 /// <summary>
 /// Uses trimmed Aciklama, appending IslemAciklama after two spaces unless it already appears
 /// there, ignoring case. "EFT" and "Kira" give "EFT  Kira", while "EFT Kira" and "kira" give "EFT
 /// Kira". An empty Aciklama falls back to CounterText.
 /// </summary>
 static string CounterDescription(Dictionary<string,object?> row)
 {
  string primary=Convert.ToString(row.GetValueOrDefault("Aciklama"))?.Trim()??"";
  string detail=Convert.ToString(row.GetValueOrDefault("IslemAciklama"))?.Trim()??"";
  if(primary.Length>0)return detail.Length>0&&!primary.Contains(detail,StringComparison.OrdinalIgnoreCase)?primary+"  "+detail:primary;
  return CounterText(row,"IslemAciklama","DekontAlacakAciklama");
 }
 /// <summary>
 /// Returns the first of the two values that is not blank, untrimmed, or "" when both are blank.
 /// </summary>
 static string CounterText(Dictionary<string,object?> row,string first,string second)=>new[]{Convert.ToString(row.GetValueOrDefault(first)),Convert.ToString(row.GetValueOrDefault(second))}.FirstOrDefault(v=>!string.IsNullOrWhiteSpace(v))??"";
 private static string Text(Dictionary<string,object?> r,string key)=>Convert.ToString(r.GetValueOrDefault(key))??"";
 /// <summary>
 /// With a transaction, account rows are read under UPDLOCK/HOLDLOCK. Without one, they are read
 /// with no hints.
 /// </summary>
 internal async Task<List<BankLiveBalanceRow>> Accounts(Microsoft.Data.SqlClient.SqlTransaction? transaction=null,CancellationToken ct=default)
 {
  var store=new BankCardStore(connection,context,timeout);
  var rows=await store.Rows($"SELECT {BankCardStore.Projection(false)},CanliBakiye,CanliBakiyeTarihi FROM dbo.BankaHesaplari {(transaction is null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company",transaction,ct,("@company",context.Company));
  var banks=await store.Rows("SELECT ID,EntegrasyonId FROM dbo.Bankalar WHERE SirketKodu=@company",transaction,ct,("@company",context.Company));
  var currencies=await store.Rows("SELECT DovizTuru,[MerkezBankasıKodu] Code FROM dbo.Dovizturleri",transaction,ct);
  // Restricted users see only accounts whose authority code and department they hold.
  string BankIntegration(Dictionary<string,object?> r)=>Text(banks.SingleOrDefault(b=>I(b,"ID")==I(r,"BankaId"))??new(),"EntegrasyonId");
  // An unknown bank or currency yields "", and a null DovizTuru becomes 1. The two counts are the
  // number of accounts with the same EntegrasyonId, and of those that also share the bank's
  // EntegrasyonId.
  return rows.Where(store.CanAccess).Select(r=>new BankLiveBalanceRow(I(r,"ID"),Text(r,"HesapNo"),Text(r,"HesapAdi"),CashCardStore.Version(new(){["id"]=r["ID"],["code"]=r["HesapNo"],["currency"]=r["HesapTuru"],["balance"]=r["CanliBakiye"],["at"]=r["CanliBakiyeTarihi"],["bank"]=r["BankaId"],["status"]=r["Durumu"],["info"]=r["BankaTakipBilgisi"],["erp"]=r["EntegrasyonId"]}),Text(r,"EntegrasyonId"),BankIntegration(r),Text(currencies.SingleOrDefault(c=>I(c,"DovizTuru")==I(r,"DovizTuru"))??new(),"Code"),r["CanliBakiye"] as decimal? ?? 0,r["CanliBakiyeTarihi"] as DateTime?,rows.Count(x=>Text(x,"EntegrasyonId")==Text(r,"EntegrasyonId")),rows.Count(x=>Text(x,"EntegrasyonId")==Text(r,"EntegrasyonId")&&BankIntegration(x)==BankIntegration(r)),r["DovizTuru"] is null?1:I(r,"DovizTuru"))).ToList();
 }
}
