/*
 * Imports spreadsheet invoice groups into ERP tables, and deletes documents matched by number from
 * a spreadsheet, all within the actor's company. Preview, Edit and Refresh run Plan in a
 * serializable transaction to resolve cards, warehouse and number without writing. They then seal
 * the result as a data-protected ticket whose State is the plan's Version. Execute reopens that
 * ticket, takes an application lock and replans, and it writes only if the Version still matches.
 * DeletePreview and Delete work the same way, using a hash of the loaded document graph. Edit,
 * Delete, Execute, PrepareSeries and Refresh await the reauthorize callback just before
 * committing.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class DalberaExcelStore
{
    /// <summary>
    /// All operations share one connection, and each one opens its own transaction on it. A
    /// SqlConnection supports only one open transaction at a time.
    /// </summary>
    private readonly SqlConnection db;private readonly IntegrationExportContext authority;private readonly int timeout;private readonly IDataProtector protector;
    public DalberaExcelStore(SqlConnection db,IntegrationExportContext authority,int timeout,IDataProtector protector){this.db=db;this.authority=authority;this.timeout=timeout;this.protector=protector;}
    /// <summary>
    /// Authority is recomputed on each access, and a ticket is accepted only while the hash stored
    /// in it equals this value.
    /// </summary>
    private IntegrationImportContext Actor=>authority.Actor;private string Authority=>IntegrationRecordValues.Hash(authority);
    private static string S(IReadOnlyDictionary<string,object> r,string k)=>IntegrationRecordValues.S(r,k);private static decimal N(IReadOnlyDictionary<string,object> r,string k)=>IntegrationRecordValues.N(r,k);
    private Task<List<Dictionary<string,object>>> Rows(string sql,SqlTransaction? tx,CancellationToken ct,params (string,object)[] args)=>SqlRowReader.Read(db,tx,sql,timeout,ct,args);
    /// <summary>
    /// Throws ErpAccessDeniedException for a row from another company, a row that
    /// IntegrationExportScope.Visible refuses for the actor, or, when access is restricted, a
    /// customer row whose Turu is in the hidden types.
    /// </summary>
    private void Demand(Dictionary<string,object> row,bool customer=false){if(S(row,"SirketKodu")!=Actor.Company||!IntegrationExportScope.Visible(row,Actor.Access,authority.AllowHidden)||(customer&&!Actor.Access.Unrestricted&&Actor.Access.HiddenTypes.Contains((short)N(row,"Turu"))))throw new ErpAccessDeniedException();}
    /// <summary>
    /// Returns the first matching company row ordered by key, or null. UPDLOCK with HOLDLOCK keeps
    /// the matched range locked until the transaction ends. A found row must pass Demand, so an
    /// invisible match throws instead of returning null. Callers pass literal table names and
    /// predicates, and they pass values as parameters.
    /// </summary>
    private async Task<Dictionary<string,object>?> Find(string table,string key,string predicate,SqlTransaction tx,CancellationToken ct,params(string,object)[] args){var r=(await Rows($"SELECT TOP(1) * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND ({predicate}) ORDER BY [{key}]",tx,ct,args.Append(("@company",Actor.Company)).ToArray())).SingleOrDefault();if(r!=null)Demand(r,table=="Cariler");return r;}
    /// <summary>
    /// Serializes Execute, Delete and PrepareSeries per company with a transaction-owned
    /// sp_getapplock, which is released on commit or rollback. A negative return code, such as a
    /// timeout after 15 seconds, becomes a 409 asking the user to retry.
    /// </summary>
    private async Task Lock(SqlTransaction tx,CancellationToken ct){var r=await Rows("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;SELECT @r result",tx,ct,("@key","Web App:DalberaExcel:"+Actor.Company));if(N(r.Single(),"result")<0)throw new Application.CardRuleException("Başka bir Dalbera Excel işlemi sürüyor. Yeniden deneyin.",409);}
    /// <summary>
    /// Accepts a ticket only if its authority hash matches, its Unix-seconds expiry has not passed
    /// and its Today equals OrderImportService.Today. A bad seal and malformed JSON each become a
    /// 409. The 409 thrown inside the try is not caught by either handler and propagates unchanged.
    /// </summary>
    private DalberaExcelSnapshot Open(string ticket){try{var s=JsonSerializer.Deserialize<DalberaExcelSnapshot>(protector.Unprotect(ticket));if(s==null||s.Authority!=Authority||s.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds()||s.Today!=OrderImportService.Today)throw new Application.CardRuleException("Dalbera Excel listesini yenileyin; oturum, yetki veya gün değişti.",409);return s;}catch(CryptographicException){throw new Application.CardRuleException("Dalbera Excel listesini yeniden açın.",409);}catch(JsonException){throw new Application.CardRuleException("Dalbera Excel onayı geçersiz.",409);}}
    /// <summary>
    /// protectedRows is the resealed snapshot, and it is the ticket the client sends back to Edit,
    /// Refresh or Execute. Names come from the first line, because Plan stops any group whose lines
    /// disagree on customer or salesperson. status and canExecute use the same tests: an existing
    /// document first, then a missing number or no lines. Decimals use invariant culture, so 12.5
    /// is always sent as "12.5".
    /// </summary>
    private object View(DalberaExcelSnapshot snapshot,DalberaExcelPlan plan){var customer=plan.Lines.FirstOrDefault()?.Customer.Projected;var sales=plan.Lines.FirstOrDefault()?.Sales.Projected;return new{nonce=snapshot.Nonce,sourceNumber=snapshot.Group.SourceNumber,date=snapshot.Group.Date,documentNumber=plan.Number?.Number??"",invoiceNumber=plan.Number?.Reference??"",customerCode=S(customer!,"Kodu"),customerName=S(customer!,"Adi"),customerDisplay=S(sales!,"Adi"),existing=plan.Existing!=null,status=plan.Existing!=null?"Kayıtlı":plan.Number==null||plan.Lines.Length==0?"Aktarılamaz":"Hazır",totalText=plan.Lines.Sum(l=>ErpSimpleInvoiceRules.Amounts(l.Line).Total).ToString(CultureInfo.InvariantCulture),rowCount=snapshot.Group.Rows.Length,lineCount=plan.Lines.Length,plan.Errors,defaultedDates=snapshot.Group.Rows.Any(r=>r.DefaultedDate),lines=plan.Lines.Select(l=>new{row=l.Row.Index,materialCode=l.Row.MaterialCode,materialName=S(l.Material.Projected,"Adi"),unit=l.Line.Unit,quantityText=l.Line.Quantity.ToString(CultureInfo.InvariantCulture),priceText=l.Line.Price.ToString(CultureInfo.InvariantCulture),vatText=l.Line.Vat.ToString(CultureInfo.InvariantCulture),discountText=l.Line.Discounts[0].ToString(CultureInfo.InvariantCulture),warehouse=S(l.Warehouse,"AmbarKodu"),description=l.Line.Description}),canExecute=plan.Number!=null&&plan.Lines.Length>0&&plan.Existing==null,protectedRows=protector.Protect(JsonSerializer.Serialize(snapshot))};
    }
    /// <summary>
    /// Plans with no manual number. State records the Version that Execute will require, the ticket
    /// expires in two hours, and the nonce is a fresh 32-hex-digit GUID that Execute uses for
    /// replay detection. Committing right after planning releases the locks that Find took.
    /// </summary>
    internal async Task<object> Preview(Application.DalberaExcelGroup group,Application.DalberaExcelOptions options,Dictionary<string,object> company,CancellationToken ct){using var tx=db.BeginTransaction(IsolationLevel.Serializable);var plan=await Plan(group,options,company,null,tx,ct);var snapshot=new DalberaExcelSnapshot(group,options,OrderImportService.Today,plan.Version,Authority,DateTimeOffset.UtcNow.AddHours(2).ToUnixTimeSeconds(),Guid.NewGuid().ToString("N"));await tx.CommitAsync(ct);return View(snapshot,plan);}
    /// <summary>
    /// RecordNumber must be non-null and at most 50 characters. An empty string passes, and Number
    /// then treats it as blank and falls back to the series template. If a matching document exists
    /// or the Version moved since the ticket was issued, the caller must preview again. Asking for
    /// the number already in effect returns the same snapshot.
    /// </summary>
    internal async Task<object> Edit(DalberaExcelEdit input,Dictionary<string,object> company,Func<CancellationToken,Task> reauthorize,CancellationToken ct){var s=Open(input.Ticket);if(input.RecordNumber==null||input.RecordNumber.Length>50)throw new ArgumentException("Kayıt numarası en fazla 50 karakter olmalıdır.");using var tx=db.BeginTransaction(IsolationLevel.Serializable);var old=await Plan(s.Group,s.Options,company,s.ManualNumber,tx,ct);if(old.Existing!=null||old.Version!=s.State)throw new Application.CardRuleException("ERP kayıtları değişti. Yeniden önizleyin.",409);if(old.Number?.Number==input.RecordNumber){await reauthorize(ct);await tx.CommitAsync(ct);return View(s,old);}
        // Storing the replanned Version as State keeps the resealed ticket valid for Execute.
        // ManualNumber stays in the snapshot, so every later Plan uses it.
        var manual=input.RecordNumber;var plan=await Plan(s.Group,s.Options,company,manual,tx,ct);s=s with{ManualNumber=manual,State=plan.Version};await reauthorize(ct);
        await tx.CommitAsync(ct);return View(s,plan);}
    private static Dictionary<string,string> DeleteOwners=>new(){["Belgeler"]="{row}.BelgeId=@id AND {row}.SirketKodu=@company",["BelgeDetaylari"]="{row}.BelgeId=@id AND {row}.SirketKodu=@company",["CariHareketleri"]="{row}.HareketBelgeId=@id AND {row}.HareketModul=3 AND {row}.SirketKodu=@company"};
    /// <summary>
    /// Column names that point into the owned tables, mapped to the target table and key.
    /// SqlOwnedGraphReferenceGuard.Demand receives this map together with DeleteOwners.
    /// </summary>
    private static Dictionary<string,(string,string)> DeleteReferences=>new(){["BelgeId"]=("Belgeler","BelgeId"),["FaturaId"]=("Belgeler","BelgeId"),["FaturaBelgeId"]=("Belgeler","BelgeId"),["BelgeDetayId"]=("BelgeDetaylari","ID"),["FaturaDetayId"]=("BelgeDetaylari","ID"),["CariHareketId"]=("CariHareketleri","ID"),["KarsiIslemCariHareketId"]=("CariHareketleri","ID"),["CariHareketBorcId"]=("CariHareketleri","ID"),["CariHareketAlacakId"]=("CariHareketleri","ID")};
    /// <summary>
    /// Loads, under update and range locks, every company document whose BelgeNo appears in the
    /// JSON array that OPENJSON expands. Any inaccessible row or customer raises access denied.
    /// GibeGonderildi, a sent Efaturalar row matched on the document's No, or a WebOutgoingInvoice
    /// row matched on its id blocks the whole delete with a 409. The two optional tables are
    /// queried only when sys.tables lists them.
    /// </summary>
    private async Task<List<DalberaExcelDeleteRow>> DeleteState(string[] numbers,SqlTransaction tx,CancellationToken ct){var rows=await Rows("SELECT b.* FROM dbo.Belgeler b WITH(UPDLOCK,HOLDLOCK) JOIN OPENJSON(@numbers) n ON b.BelgeNo=n.value WHERE b.SirketKodu=@company ORDER BY b.BelgeId",tx,ct,("@numbers",JsonSerializer.Serialize(numbers)),("@company",Actor.Company));var result=new List<DalberaExcelDeleteRow>();foreach(var h in rows){Demand(h);var id=(int)N(h,"BelgeId");var customer=N(h,"CariId")<=0?null:await Find("Cariler","CariId","CariId=@id",tx,ct,("@id",N(h,"CariId")))??throw new ErpAccessDeniedException();var args=new(string,object)[]{("@id",id),("@company",Actor.Company)};if(h.GetValueOrDefault("GibeGonderildi") is bool b&&b)throw new Application.CardRuleException("GİB'e gönderilmiş fatura silinemez.",409);if((await Rows("SELECT name FROM sys.tables WHERE schema_id=SCHEMA_ID('dbo') AND name='Efaturalar'",tx,ct)).Count>0&&(await Rows("SELECT TOP(1) Id FROM dbo.Efaturalar WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND FaturaNo=@no AND ISNULL(DemirbasBelgeId,0)=0 AND GibeGonderildi=1",tx,ct,("@company",Actor.Company),("@no",S(h,"No")))).Count>0)throw new Application.CardRuleException("Kayıtlı e-belge GİB'e gönderilmiş; gönderim mutabakatını kontrol edin.",409);
            if((await Rows("SELECT name FROM sys.tables WHERE schema_id=SCHEMA_ID('dbo') AND name='WebOutgoingInvoice'",tx,ct)).Count>0&&(await Rows("SELECT TOP(1) ID FROM dbo.WebOutgoingInvoice WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@id AND Demirbas=0",tx,ct,args)).Count>0)throw new Application.CardRuleException("Belgenin e-belge gönderim işlem kaydı var; önce gönderim sonucunu mutabık hale getirin.",409);
            // Lines and HareketModul=3 movements are read with the same locks, so they become part
            // of the hashed state. Delete's statements use the same predicates.
            var lines=await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company ORDER BY ID",tx,ct,args);var movements=await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketBelgeId=@id AND HareketModul=3 AND SirketKodu=@company ORDER BY ID",tx,ct,args);
            // Every line must be visible, and every referenced material must be returned by Find.
            // The materials are kept in the state that gets hashed.
            var materials=new List<Dictionary<string,object>>();foreach(var l in lines){Demand(l);if(N(l,"MalzemeId")>0)materials.Add(await Find("Malzemeler","MalzemeId","MalzemeId=@id",tx,ct,("@id",N(l,"MalzemeId")))??throw new ErpAccessDeniedException());}
            foreach(var m in movements){Demand(m);if(N(m,"CariId")>0&&await Find("Cariler","CariId","CariId=@id",tx,ct,("@id",N(m,"CariId")))==null)throw new ErpAccessDeniedException();}
            await SqlOwnedGraphReferenceGuard.Demand(db,tx,timeout,DeleteOwners,DeleteReferences,args,ct);
            result.Add(new DalberaExcelDeleteRow(h,customer,lines,movements,materials));}return result;}
    internal async Task<object> DeletePreview(Application.DalberaExcelTable input,CancellationToken ct){using var table=input.ToTable();var cells=new Application.DalberaExcelCells(table);
        // Numbers come from whichever DeleteAliases column is found. Blanks are dropped, values
        // are trimmed and case-insensitive duplicates are removed, keeping the first spelling. For
        // example, " A1", "a1" and "" become ["A1"].
        var numbers=table.Rows.Cast<DataRow>().Select(r=>cells.GetCellValue(r,DeleteAliases)).Where(s=>!string.IsNullOrWhiteSpace(s)).Select(s=>s.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // The snapshot holds the numbers and a hash of the full loaded graph, and it expires in 20
        // minutes. The rows shown are exactly that hashed state, across every date and type that
        // matched.
        using var tx=db.BeginTransaction(IsolationLevel.Serializable);var state=await DeleteState(numbers,tx,ct);var snapshot=new DalberaExcelDeleteSnapshot(numbers,IntegrationRecordValues.Hash(state),Authority,DateTimeOffset.UtcNow.AddMinutes(20).ToUnixTimeSeconds());await tx.CommitAsync(ct);return new{ticket=protector.Protect(JsonSerializer.Serialize(snapshot)),rows=state.Select(s=>new{id=(int)N(s.Header,"BelgeId"),no=S(s.Header,"No"),reference=S(s.Header,"BelgeNo"),date=s.Header.GetValueOrDefault("Tarih"),type=N(s.Header,"Turu"),customer=ErpBusinessLog.RecordName(S(s.Customer,"Kodu"),S(s.Customer,"Adi")),totalText=N(s.Header,"GenelToplam").ToString(CultureInfo.InvariantCulture),lines=s.Lines.Count,movements=s.Movements.Count}),warning="Dosya numaralarıyla eşleşen tüm gün ve belge türleri gösterilir. Yalnız görünen liste, açık onaydan sonra silinir."};}
    /// <summary>
    /// Explicit confirmation comes first. A bad seal becomes a 409, a null payload becomes an
    /// ArgumentException, and the authority hash and expiry are then checked.
    /// </summary>
    internal async Task<object> Delete(DalberaExcelDelete input,Func<CancellationToken,Task> reauthorize,CancellationToken ct){if(!input.Confirmed)throw new ArgumentException("Silinecek belge listesini açıkça onaylayın.");DalberaExcelDeleteSnapshot snapshot;try{snapshot=JsonSerializer.Deserialize<DalberaExcelDeleteSnapshot>(protector.Unprotect(input.Ticket))??throw new ArgumentException("Silme onayı geçersiz.");}catch(CryptographicException){throw new Application.CardRuleException("Silme listesini yeniden önizleyin.",409);}if(snapshot.Authority!=Authority||snapshot.Expiry<DateTimeOffset.UtcNow.ToUnixTimeSeconds())throw new Application.CardRuleException("Silme onayı süresi veya yetkisi değişti.",409);
        // Taking the application lock before reloading stops deletes and imports for the same
        // company from interleaving. If the reloaded graph does not hash to the previewed State,
        // nothing is deleted.
        using var tx=db.BeginTransaction(IsolationLevel.Serializable);await Lock(tx,ct);var state=await DeleteState(snapshot.Numbers,tx,ct);if(IntegrationRecordValues.Hash(state)!=snapshot.State)throw new Application.CardRuleException("Silinecek belge kümesi veya bağlı kayıtları değişti. Listeyi yeniden önizleyin.",409);
        // Each document is logged first with its date, number, type, total and customer; the
        // description is withheld when GizliBelge is true. Then movements, lines and the header
        // are deleted, in that order.
        foreach(var s in state){var id=(int)N(s.Header,"BelgeId");var args=new(string,object)[]{("@id",id),("@company",Actor.Company)};await ErpBusinessLog.Write(db,tx,timeout,Actor.Company,Actor.UserId,Actor.LoginName,3,0,id,"Dalbera Excel dosyasıyla eşleşen belge silindi",false,ct,true,null,ErpBusinessLog.Document(s.Header.GetValueOrDefault("Tarih"),S(s.Header,"No"),N(s.Header,"Turu"),N(s.Header,"GenelToplam"),ErpBusinessLog.RecordName(S(s.Customer,"Kodu"),S(s.Customer,"Adi")),null,null,s.Header.GetValueOrDefault("GizliBelge") is bool h&&h?null:s.Header.GetValueOrDefault("Aciklama"),"Tutar (TL)"));await Rows("DELETE dbo.CariHareketleri WHERE HareketBelgeId=@id AND HareketModul=3 AND SirketKodu=@company;DELETE dbo.BelgeDetaylari WHERE BelgeId=@id AND SirketKodu=@company;DELETE dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company",tx,ct,args);}
        // If reauthorize throws, the transaction is disposed uncommitted and all deletes and log
        // rows roll back. The counts come from the locked state, not from affected-row counts.
        await reauthorize(ct);await tx.CommitAsync(ct);return new{deleted=true,documents=state.Count,lines=state.Sum(s=>s.Lines.Count),movements=state.Sum(s=>s.Movements.Count),message=state.Count+" belge silindi."};}
    private static readonly string[]DeleteAliases={"Belge No","BelgeNo","Belge Numarası","BelgeNumarası","Fatura No","FaturaNo","Fatura Numarası","FaturaNumarası","No","Numara","Numarası"};
    /// <summary>
    /// A card with Id 0 is inserted. An existing card with pending values gets editor fields
    /// stamped, is validated as an update, and is then written and logged. An existing card with no
    /// pending values is not written. In every case the row is re-read for this company and passed
    /// through Demand, and Execute uses that fresh row afterwards.
    /// </summary>
    private async Task<Dictionary<string,object>> SaveCard(DalberaExcelCard card,SqlTransaction tx,CancellationToken ct){var values=new Dictionary<string,object>(card.Values);var id=card.Id;if(id==0)id=await ErpImportedCardStore.Insert(db,tx,card.Table,card.Key,values,Actor.Company,Actor.UserId,Actor.UserName,timeout,ct);else if(values.Count>0){values["DuzeltenKullaniciId"]=Actor.UserId;values["DuzeltenKullaniciAdiSoyadi"]=Actor.UserName+" · Web App";values["DuzeltmeZamani"]=OrderImportService.Now;var schema=await SqlRecordSchema.Read(db,tx,card.Table,timeout,ct);SqlRecordSchema.Validate(schema,values,false);await SqlRecordWriter.Write(db,tx,card.Table,card.Key,id,values,timeout,ct);await ErpBusinessLog.Write(db,tx,timeout,Actor.Company,Actor.UserId,Actor.LoginName,2,0,id,"Dalbera Excel eksik cari bilgileri tamamlandı",false,ct,false,null,ErpBusinessLog.Card(S(card.Projected,"Kodu"),S(card.Projected,"Adi")));}var row=(await Rows($"SELECT * FROM dbo.[{card.Table}] WITH(HOLDLOCK) WHERE [{card.Key}]=@id AND SirketKodu=@company",tx,ct,("@id",id),("@company",Actor.Company))).Single();Demand(row,card.Table=="Cariler");return row;}
    internal async Task<object> Execute(DalberaExcelExecute input,Dictionary<string,object> company,Func<CancellationToken,Task> reauthorize,CancellationToken ct)
    {
        // cards maps each planned Identity to its saved row. The lock is taken before the replay
        // check, so a second submission of the same ticket waits and then sees the first one's log
        // row.
        var cards=new Dictionary<string,Dictionary<string,object>>();var snapshot=Open(input.Ticket);using var tx=db.BeginTransaction(IsolationLevel.Serializable);await Lock(tx,ct);
        string nonce="DalberaExcel:"+snapshot.Nonce;
        // The final ErpBusinessLog.Write below is given this nonce string. This query looks for a
        // module 3 Log row of the same company and user whose Details contain it. A hit returns
        // success without writing anything.
        if((await Rows("SELECT TOP(1) KayitId FROM dbo.Log WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KullaniciId=@user AND ModuleNo=3 AND Header LIKE N'Web App%' AND CHARINDEX(@token,Details)>0",tx,ct,("@company",Actor.Company),("@user",Actor.UserId),("@token",nonce))).Count>0)
        {
            await reauthorize(ct);await tx.CommitAsync(ct);return new{imported=true,replay=true,message="Bu onay daha önce işlendi; tekrar kaydedilmedi."};
        }
        var plan=await Plan(snapshot.Group,snapshot.Options,company,snapshot.ManualNumber,tx,ct);
        // A same-day document with the same BelgeNo or No counts as already imported, and nothing
        // is written.
        if(plan.Existing!=null){await reauthorize(ct);await tx.CommitAsync(ct);return new{imported=true,replay=true,message="Aynı gün BelgeNo/No mevcut; tekrar aktarılmadı."};}
        // No table lock, sequence allocation, or ERP write may follow a failed
        // freshness proof. A concurrent mutation of any bound tax/card/series input
        // rejects the whole group before numbers are consumed.
        if(plan.Version!=snapshot.State)throw new Application.CardRuleException("ERP eşlemeleri, mali girdiler, seri veya şirket ayarları değişti. Yeniden önizleyin.",409);
        // A plan with no number or no lines has nothing to write, so the user must fix the preview
        // errors first.
        if(plan.Number==null||plan.Lines.Length==0)throw new Application.CardRuleException("Bu grupta aktarılabilir kalem yok. Önizleme hatalarını düzeltin.",409);
        // Each distinct customer, material and salesperson card is saved once, in line order,
        // however many lines share it.
        foreach(var card in plan.Lines.SelectMany(l=>new[]{l.Customer,l.Material,l.Sales}).DistinctBy(c=>c.Identity))cards[card.Identity]=await SaveCard(card,tx,ct);
        // Units are taken from the saved material row through DalberaExcelRules.MaterialUnits, not
        // from the planned projection.
        var lines=plan.Lines.Select(l=>new SimpleInvoiceResolvedLine(l.Line,(Dictionary<string,object>)Application.DalberaExcelRules.MaterialUnits(cards[l.Material.Identity]),l.Warehouse)).ToArray();
        // The number is consumed only after all cards are saved. The invoice uses the first line's
        // customer and salesperson, the last line's warehouse and the first non-blank line
        // description. The result is serialized to JSON to read its id and total. Then Ozelkod is
        // set and the import is logged with the nonce.
        await Consume(plan.Number,tx,ct);var first=plan.Lines[0];var writer=new ErpSimpleSalesInvoiceWriter(db,new SimpleInvoiceWriteContext(Actor.Company,Actor.UserId,Actor.LoginName,Actor.UserName,Actor.Department),timeout);var doc=new SimpleInvoiceDocument(plan.Number.Number,plan.Number.Reference,snapshot.Group.Date,snapshot.Group.Date,plan.Lines.Select(l=>l.Line.Description).FirstOrDefault(d=>!string.IsNullOrWhiteSpace(d))??"",1,1,lines,"Dalbera Excel fatura aktarımı",8,0,(int)N(cards[first.Sales.Identity],"PlasiyerId"),0,false,0,true,true);var saved=await writer.Write(doc,cards[first.Customer.Identity],lines[^1].Warehouse,company,tx,ct);var json=JsonSerializer.SerializeToElement(saved);var id=json.GetProperty("id").GetInt32();await SqlRecordWriter.Write(db,tx,"Belgeler","BelgeId",id,new Dictionary<string,object>{["Ozelkod"]="Excel Aktarım"},timeout,ct);await ErpBusinessLog.Write(db,tx,timeout,Actor.Company,Actor.UserId,Actor.LoginName,3,0,id,"Dalbera Excel aktarımı",true,ct,false,null,nonce);
        // The "created" counts are planned cards with Id 0, with each distinct Identity counted
        // once.
        await reauthorize(ct);await tx.CommitAsync(ct);return new{imported=true,id,documentNumber=plan.Number.Number,total=json.GetProperty("total"),lineCount=lines.Length,plan.Errors,customersCreated=plan.Lines.Select(l=>l.Customer).DistinctBy(c=>c.Identity).Count(c=>c.Id==0),materialsCreated=plan.Lines.Select(l=>l.Material).DistinctBy(c=>c.Identity).Count(c=>c.Id==0),salespersonsCreated=plan.Lines.Select(l=>l.Sales).DistinctBy(c=>c.Identity).Count(c=>c.Id==0),message="Fatura ve "+lines.Length+" geçerli kalem aktarıldı."};}
    /// <summary>
    /// Returns null when no candidate matches. A non-empty Identity is looked up in accepted, so
    /// later rows build on an earlier row's pending values. Otherwise the row is reloaded through
    /// Find, which locks and access-checks it, and wrapped with no pending values. If Find returns
    /// nothing, access is denied.
    /// </summary>
    private async Task<DalberaExcelCard?> PlannedCard(string table,string predicate,Dictionary<string,DalberaExcelCard> accepted,SqlProjectedCardSet candidates,SqlTransaction tx,CancellationToken ct,params(string,object)[] args){var match=await candidates.Find(table,predicate,ct,args);if(match==null)return null;if(match.Value.Identity!="")return accepted[match.Value.Identity];var original=await Find(table,Key(table),Key(table)+"=@id",tx,ct,("@id",match.Value.Id))??throw new ErpAccessDeniedException();return Card(table,original,new());}
    private static string Key(string table)=>table switch{"Cariler"=>"CariId","Malzemeler"=>"MalzemeId","Plasiyer"=>"PlasiyerId",_=>throw new ArgumentException("Kart türü geçersiz.")};
    private DalberaExcelCard Card(string table,Dictionary<string,object>? original,Dictionary<string,object>values)=>new(table,Key(table),original,values);
    /// <summary>
    /// Validates without writing. A new card is checked as an insert, with company, Turu 0 (except
    /// Plasiyer) and only those creator fields the schema has. These additions go into a copy, so
    /// the card's values are unchanged. Existing cards are checked as updates of their pending
    /// values.
    /// </summary>
    private async Task ValidateCard(DalberaExcelCard card,SqlTransaction tx,CancellationToken ct){var values=new Dictionary<string,object>(card.Values);var schema=await SqlRecordSchema.Read(db,tx,card.Table,timeout,ct);if(card.Id==0){values["SirketKodu"]=Actor.Company;if(card.Table!="Plasiyer")values["Turu"]=0;foreach(var pair in new Dictionary<string,object?>{["EkleyenKullaniciId"]=Actor.UserId,["EkleyenKullaniciAdiSoyadi"]=Actor.UserName+" · Web App",["EklemeZamani"]=OrderImportService.Now})if(schema.Any(c=>S(c,"name")==pair.Key))values[pair.Key]=pair.Value;}SqlRecordSchema.Validate(schema,values,card.Id==0);}
    private async Task<DalberaExcelCard> Customer(Application.DalberaExcelCustomer input,bool create,Dictionary<string,DalberaExcelCard>accepted,SqlProjectedCardSet candidates,SqlTransaction tx,CancellationToken ct)
    {
        // Lookup order is exact Kodu, then trimmed Kodu (only when creation is off), then TckNo
        // for individuals, then VergiNo when a tax number is present. The first hit wins.
        var found=await PlannedCard("Cariler","Kodu=@code",accepted,candidates,tx,ct,("@code",input.Code))??
            (create?null:await PlannedCard("Cariler","LTRIM(RTRIM(Kodu))=@code",accepted,candidates,tx,ct,("@code",input.Code.Trim())))??(input.Individual?await PlannedCard("Cariler","TckNo=@code",accepted,candidates,tx,ct,("@code",input.IdentityNumber)):null)??(input.HasTaxNumber?await PlannedCard("Cariler","VergiNo=@code",accepted,candidates,tx,ct,("@code",input.TaxNumber)):null);
        // projected is null exactly when nothing was found. values starts as a copy of any pending
        // changes already accepted for this card. Name falls back to Contact and is split into
        // first and last names.
        Dictionary<string,object>? original=found?.Original;Dictionary<string,object>projected=found?.Projected!,values=found==null?new():new(found.Values);var name=!string.IsNullOrWhiteSpace(input.Name)?input.Name:input.Contact;var people=Application.DalberaExcelCells.SplitSahisAdiSoyadi(name);
        if(projected==null)
        {
            // Without creation, an unknown customer fails the row. With creation, a new card is
            // built: text is trimmed and blanks become null; a company gets VergiNo from TaxNumber
            // or the trimmed raw value; SirketTuru is 0 for individuals and 1 otherwise; Ulke is
            // TR, the card is active and Turu is 0.
            if(!create)throw new Application.CardRuleException("Cari bulunamadı: "+input.Code,409);
            values=new(){["Kodu"]=input.Code.Trim(),["Adi"]=Application.DalberaRules.First(input.Individual?name:input.Name,input.Code),["TckNo"]=input.Individual?input.IdentityNumber:null,["VergiNo"]=input.Individual?null:input.HasTaxNumber?input.TaxNumber:string.IsNullOrWhiteSpace(input.RawTaxNumber)?null:input.RawTaxNumber.Trim(),["VergiDaire"]=string.IsNullOrWhiteSpace(input.TaxOffice)?null:input.TaxOffice.Trim(),["SirketTuru"]=input.Individual?0:1,["Adres"]=string.IsNullOrWhiteSpace(input.Address)?null:input.Address.Trim(),["Il"]=string.IsNullOrWhiteSpace(input.City)?null:input.City.Trim(),["Ilce"]=string.IsNullOrWhiteSpace(input.District)?null:input.District.Trim(),["Ulke"]="TR",["SahisAdi"]=input.Individual&&!string.IsNullOrWhiteSpace(people.Item1)?people.Item1:null,["SahisSoyadi"]=input.Individual&&!string.IsNullOrWhiteSpace(people.Item2)?people.Item2:null,["Aktif"]=true,["Turu"]=0,["SirketKodu"]=Actor.Company};
        }
        else
        {
            void Match(string key,string? value)
            {
                // Only fills gaps: the trimmed input is written only when the current card value
                // is blank, so stored data is never overwritten.
                if(string.IsNullOrWhiteSpace(S(projected,key))&&!string.IsNullOrWhiteSpace(value))values[key]=value.Trim();
            }
            // Individuals get SirketTuru forced to 0 when it is null or different, and a blank
            // VergiNo is stored as null. Companies with a tax number get SirketTuru forced to 1.
            if(input.Individual){Match("TckNo",input.IdentityNumber);if(projected.GetValueOrDefault("SirketTuru") is null or DBNull||N(projected,"SirketTuru")!=0)values["SirketTuru"]=0;Match("SahisAdi",people.Item1);Match("SahisSoyadi",people.Item2);if(string.IsNullOrWhiteSpace(S(projected,"VergiNo")))values["VergiNo"]=null;}
            else if(input.HasTaxNumber){Match("VergiNo",input.TaxNumber);if(N(projected,"SirketTuru")!=1)values["SirketTuru"]=1;}
            Match("VergiDaire",input.TaxOffice);Match("Il",input.City);Match("Ilce",input.District);Match("Adres",input.Address);
            Match("Ulke","TR");
        }
        // Values equal to the stored row, compared with Object.Equals on the boxed values, are
        // dropped. An unchanged existing card therefore ends with no values, and SaveCard skips
        // the write.
        if(original!=null)foreach(var key in values.Keys.ToArray())if(Equals(original.GetValueOrDefault(key),values[key]))values.Remove(key);
        var result=Card("Cariler",original,values);await ValidateCard(result,tx,ct);return result;
    }
    private async Task<DalberaExcelCard> Material(Application.DalberaExcelRow input,bool create,Dictionary<string,DalberaExcelCard>accepted,SqlProjectedCardSet candidates,SqlTransaction tx,CancellationToken ct)
    {
        // Uses the same two-step code lookup as for customers. A found material is used as is,
        // with no field updates.
        var found=await PlannedCard("Malzemeler","Kodu=@code",accepted,candidates,tx,ct,("@code",input.MaterialCode))??(create?null:await PlannedCard("Malzemeler","LTRIM(RTRIM(Kodu))=@code",accepted,candidates,tx,ct,("@code",input.MaterialCode.Trim())));
        if(found!=null)return found;if(!create)throw new Application.CardRuleException("Malzeme bulunamadı: "+input.MaterialCode,409);
        // A new material takes its unit from NewMaterialUnit and starts with VAT 0. It is
        // validated before the row accepts it.
        var card=Card("Malzemeler",null,new(){["Kodu"]=input.MaterialCode.Trim(),["Adi"]=Application.DalberaRules.First(input.MaterialName,input.MaterialCode),["Brm1"]=input.NewMaterialUnit,["Aktif"]=true,["Kdv"]=0m,["Turu"]=0,["SirketKodu"]=Actor.Company});await ValidateCard(card,tx,ct);return card;
    }
    private async Task<DalberaExcelCard> Sales(Application.DalberaExcelRow input,bool create,Dictionary<string,DalberaExcelCard>accepted,SqlProjectedCardSet candidates,SqlTransaction tx,CancellationToken ct)
    {
        if(string.IsNullOrWhiteSpace(input.SalespersonName))throw new Application.CardRuleException("Satış Tems(Plasiyer) Adı boş; kaynakta zorunludur.",409);
        // The trimmed name may match either the name or the code, whether or not the stored value
        // has surrounding spaces.
        var found=await PlannedCard("Plasiyer","Adi=@name OR Kodu=@name OR LTRIM(RTRIM(Adi))=@name OR LTRIM(RTRIM(Kodu))=@name",accepted,candidates,tx,ct,("@name",input.SalespersonName.Trim()));if(found!=null)return found;
        if(!create)throw new Application.CardRuleException("Satış Tems(Plasiyer) bulunamadı: "+input.SalespersonName,409);
        var card=Card("Plasiyer",null,new(){["Kodu"]=Application.DalberaRules.First(input.SalespersonCode,input.SalespersonName),["Adi"]=input.SalespersonName.Trim(),["Aktif"]=true,["SirketKodu"]=Actor.Company});await ValidateCard(card,tx,ct);return card;
    }
    /// <summary>
    /// Tries the requested code, then RehberSira 1, then the lowest ID. Each step goes through
    /// Find, so a matched but invisible warehouse throws instead of falling through. The 409 is
    /// reached only when the company has no warehouse rows.
    /// </summary>
    private async Task<Dictionary<string,object>> Warehouse(string code,SqlTransaction tx,CancellationToken ct)=>await Find("MalzemeAmbarlari","ID","AmbarKodu=@code",tx,ct,("@code",code))??await Find("MalzemeAmbarlari","ID","RehberSira=1",tx,ct)??await Find("MalzemeAmbarlari","ID","1=1",tx,ct)??throw new Application.CardRuleException("Yetkili ambar bulunamadı.",409);
    internal async Task<DalberaExcelPlan> Plan(Application.DalberaExcelGroup group,Application.DalberaExcelOptions options,Dictionary<string,object>company,string? manual,SqlTransaction tx,CancellationToken ct)
    {
        await using var candidates=new SqlProjectedCardSet(db,tx,timeout,Actor.Company);await candidates.Initialize(ct);
        var lines=new List<DalberaExcelResolved>();var errors=new List<string>();var accepted=new Dictionary<string,DalberaExcelCard>();var fatal=false;
        // A fatal condition ends the loop. An ordinary row failure is recorded and only that row
        // is skipped.
        for(int i=0;!fatal&&i<group.Rows.Length;i++)
        {
            var r=group.Rows[i];
            try
            {
                if(r.Error!="")throw new ArgumentException(r.Error);
                if(string.IsNullOrWhiteSpace(r.Customer.Code)||string.IsNullOrWhiteSpace(r.MaterialCode)||r.Money.Quantity<=0||r.Money.Price<=0)throw new Application.CardRuleException("Cari/malzeme kodu boş veya miktar/fiyat pozitif değil.",409);
                // Cards resolve in the order customer, material, salesperson. The warehouse is the
                // option's warehouse when SelectedWarehouse is set; otherwise it is
                // DalberaRules.First over the row's and the option's warehouse.
                var c=await Customer(r.Customer,options.CreateCustomer,accepted,candidates,tx,ct);var m=await Material(r,options.CreateMaterial,accepted,candidates,tx,ct);var p=await Sales(r,options.CreateSalesperson,accepted,candidates,tx,ct);var warehouse=await Warehouse(options.SelectedWarehouse?options.Warehouse:Application.DalberaRules.First(r.Warehouse,options.Warehouse),tx,ct);
                // Execute writes one invoice using the first line's customer and salesperson, so
                // any mismatch stops the whole group.
                if(lines.Count>0&&(lines[0].Customer.Identity!=c.Identity||lines[0].Sales.Identity!=p.Identity)){errors.Add("Satır "+r.Index+": Aynı BelgeNo+Tarih grubunda cari veya Satış Tems(Plasiyer) farklı; grubun tamamı durduruldu.");fatal=true;break;}
                // The money is finished with the material's VAT. Amounts is called only so that an
                // ArithmeticException fails this row; its result is discarded. Registering the
                // three cards lets later rows with the same codes reuse them.
                var money=Application.DalberaExcelRules.Finish(r.Money,N(m.Projected,"Kdv"));var unit=Application.DalberaExcelRules.Unit(m.Projected,r.Unit);var line=new Application.SimpleImportedInvoiceLine(money.Quantity,unit.Name,money.Price,money.Vat,new[]{money.DiscountRate,0m,0m,0m,0m,0m},0,0,0,r.Description,0,"","",0,null);ErpSimpleInvoiceRules.Amounts(line);lines.Add(new DalberaExcelResolved(r,c,m,p,warehouse,line));foreach(var card in new[]{c,m,p}){accepted[card.Identity]=card;await candidates.Register(card.Table,accepted[card.Identity].Identity,card.Id,card.Projected,ct);}
            }
            catch(ErpAccessDeniedException){throw;}
            catch(ArithmeticException){errors.Add("Satır "+r.Index+": Mali hesap sayısal sınırı aşıyor veya hesaplanamıyor.");}
            catch(ArgumentException ex){errors.Add("Satır "+r.Index+": "+ex.Message);}
            catch(Application.CardRuleException ex){errors.Add("Satır "+r.Index+": "+ex.Message);}
        }
        // Checked over every row, including failed ones. Two different non-blank document or
        // invoice numbers (ignoring case) make the group fatal, and its lines are then cleared.
        foreach(var field in new Func<Application.DalberaExcelRow,string?>[]{r=>r.DocumentNumber,r=>r.InvoiceNumber})if(group.Rows.Select(field).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).Count()>1){fatal=true;errors.Add("Aynı gruptaki Belge No veya Fatura No değerleri farklı; grubun tamamı durduruldu.");}
        if(fatal)lines.Clear();
        // Later rows may have added values to the customer, so every line is repointed at the
        // final accepted card.
        for(int i=0;i<lines.Count;i++)lines[i]=lines[i] with{Customer=accepted[lines[i].Customer.Identity]};
        DalberaExcelNumber? number=null;Dictionary<string,object>? existing=null;var payment=await ErpSimpleSalesInvoiceWriter.DefaultPayment(db,tx,Actor.Company,timeout,ct);
        // The date must pass the module 3 date lock. The number comes from the first line's
        // customer, and any same-day document with that reference or number becomes existing. Rule
        // and argument failures become plan errors and leave the number null, which blocks
        // Execute.
        if(lines.Count>0){try{await ErpDocumentDateLock.Demand(db,tx,Actor.Company,3,group.Date,"Fatura",timeout,ct);number=await Number(group,options,lines[0].Customer.Projected,company,manual,tx,ct);existing=await Find("Belgeler","BelgeId","CAST(Tarih AS date)=@date AND (BelgeNo=@reference OR No=@number)",tx,ct,("@date",group.Date),("@reference",number.Reference),("@number",number.Number));if(existing!=null&&N(existing,"CariId")>0)_=await Find("Cariler","CariId","CariId=@id",tx,ct,("@id",N(existing,"CariId")))??throw new ErpAccessDeniedException();}
        catch(Application.CardRuleException ex){errors.Add(ex.Message);number=null;}catch(ArgumentException ex){errors.Add(ex.Message);number=null;}}
        return new(lines.ToArray(),errors.ToArray(),number,existing,payment,company);
    }
    /// <summary>
    /// For types 1 to 5, builds a module 16 series with a description, a three-letter prefix
    /// followed by the year, length 16 and counter 0. Any other type throws from the description
    /// switch.
    /// </summary>
    private static Dictionary<string,object> DefaultSeries(int type,int year)=>new(){["ModulNo"]=16,["Islemtipi"]=type,["Aciklama"]=type switch{1=>"E-Fatura Numarası",3=>"E-Fatura Numarası 2.Seri",2=>"E-Arşiv Numarası",4=>"E-Arşiv Numarası 2.Seri",5=>"E-Arşiv Numarası 3.Seri",_=>throw new ArgumentException("E-belge seri türü geçersiz.")},["Onek"]=(type switch{1=>"EFT",3=>"EFA",2=>"EAS",4=>"EAR",5=>"EAX",_=>"EBL"})+year,["Uzunluk"]=16,["No"]=0};
    private ErpNumberScope Scope(int module,int type)=>new(Actor.Company,Actor.UserId,Actor.Department,module,type);
    private async Task<DalberaExcelNumber> Number(Application.DalberaExcelGroup group,Application.DalberaExcelOptions options,Dictionary<string,object>customer,Dictionary<string,object>company,string? manual,SqlTransaction tx,CancellationToken ct)
    {
        var bn=group.Rows.Select(r=>r.DocumentNumber).FirstOrDefault(n=>!string.IsNullOrWhiteSpace(n))??"";var fn=group.Rows.Select(r=>r.InvoiceNumber).FirstOrDefault(n=>!string.IsNullOrWhiteSpace(n))??"";
        // A manual number, or a file number when TaxpayerNumber is off, is used directly with no
        // template, so Consume does nothing for it. Example: with TaxpayerNumber on, SourceNumber
        // S9 and manual M5, the result is number M5 with reference S9.
        string reference=options.TaxpayerNumber?group.SourceNumber:Application.DalberaRules.First(bn,group.SourceNumber),number=manual??(options.TaxpayerNumber?"":Application.DalberaRules.First(fn,reference,group.SourceNumber));if(!string.IsNullOrWhiteSpace(number))return new(number,string.IsNullOrWhiteSpace(reference)?(options.TaxpayerNumber?Application.DalberaRules.First(bn,number):number):reference,0,0,null,false);
        // Module 16 applies only when TaxpayerNumber is on and the customer has a VergiNo or
        // TckNo. Its type is the e-invoice type when both the customer's Efatura and the company's
        // EfaturaKullanicisi are true, and the e-archive type otherwise. All other cases use
        // module 3, type 8.
        bool taxpayer=options.TaxpayerNumber&&(!string.IsNullOrWhiteSpace(S(customer,"VergiNo"))||!string.IsNullOrWhiteSpace(S(customer,"TckNo")));int module=taxpayer?16:3;int type=taxpayer?(customer.GetValueOrDefault("Efatura") is bool e&&e&&company.GetValueOrDefault("EfaturaKullanicisi") is bool z&&z?options.EInvoiceType:options.EArchiveType):8;
        // Module 16 needs a standard template. Module 3 prefers a dynamic template owned by this
        // user and falls back to a standard one.
        var rows=await ErpNumbering.Read(db,tx,Scope(module,type),ct,true,module==16?Application.DalberaExcelRules.SeriesNumber:null,module==16?16:0);var selected=module==16?rows.FirstOrDefault(t=>t.Mode=="standard"):rows.FirstOrDefault(t=>t.Mode=="dynamic"&&t.UserId==Actor.UserId)??rows.FirstOrDefault(t=>t.Mode=="standard");
        // A missing module 16 series is previewed from the defaults here and inserted by Consume
        // at write time. Module 3 has no such fallback.
        bool create=selected==null&&module==16;
        // The previewed template text becomes the document number, so a blank preview fails the
        // plan.
        if(selected==null&&!create)throw new Application.CardRuleException("Fatura numarası için yetkili ERP şablonu bulunamadı.",409);var template=create?Application.DalberaExcelRules.SeriesNumber(S(DefaultSeries(type,OrderImportService.Today.Year),"Onek"),0,16):selected!.Preview;if(string.IsNullOrWhiteSpace(template))throw new Application.CardRuleException("ERP numara şablonu geçerli numara üretemiyor.",409);
        if(string.IsNullOrWhiteSpace(reference))reference=taxpayer?Application.DalberaRules.First(bn,template):template;return new(template,reference,module,type,selected,create);
    }
    /// <summary>
    /// Under the company lock, inserts and logs the default series for each type from 1 to 5 that
    /// has no standard template. Existing series are left untouched.
    /// </summary>
    internal async Task<object> PrepareSeries(Func<CancellationToken,Task> reauthorize,CancellationToken ct){using var tx=db.BeginTransaction(IsolationLevel.Serializable);await Lock(tx,ct);var created=new List<int>();foreach(var type in new[]{1,2,3,4,5}){var rows=await ErpNumbering.Read(db,tx,Scope(16,type),ct,true,Application.DalberaExcelRules.SeriesNumber,16);if(!rows.Any(t=>t.Mode=="standard")){var values=DefaultSeries(type,OrderImportService.Today.Year);values["SirketKodu"]=Actor.Company;var schema=await SqlRecordSchema.Read(db,tx,"NumaraSablonu",timeout,ct);SqlRecordSchema.Validate(schema,values,true);var id=await SqlRecordWriter.Write(db,tx,"NumaraSablonu","ID",0,values,timeout,ct);created.Add(type);await ErpBusinessLog.Write(db,tx,timeout,Actor.Company,Actor.UserId,Actor.LoginName,16,0,id,"Dalbera Excel eksik seri hazırlandı",true,ct,false,null,ErpBusinessLog.Fields(("Seri",type),("Önek",values["Onek"])));}}
        await reauthorize(ct);await tx.CommitAsync(ct);return new{created=true,types=created,message=created.Count+" eksik seri hazırlandı; mevcut seri değerleri korundu."};}
    /// <summary>
    /// A missing series is inserted with counter 1, where its preview used 0, and nothing else is
    /// consumed. A template-backed number is consumed with the same scope and formatter used when
    /// it was read. A direct number has no template and consumes nothing.
    /// </summary>
    private async Task Consume(DalberaExcelNumber number,SqlTransaction tx,CancellationToken ct){if(number.CreateTemplate){var values=DefaultSeries(number.Operation,OrderImportService.Today.Year);values["SirketKodu"]=Actor.Company;values["No"]=1;var schema=await SqlRecordSchema.Read(db,tx,"NumaraSablonu",timeout,ct);SqlRecordSchema.Validate(schema,values,true);var id=await SqlRecordWriter.Write(db,tx,"NumaraSablonu","ID",0,values,timeout,ct);await ErpBusinessLog.Write(db,tx,timeout,Actor.Company,Actor.UserId,Actor.LoginName,16,0,id,"Dalbera Excel kayıt sırasında eksik seri hazırlandı",true,ct);return;}if(number.Template!=null)await ErpNumbering.Consume(db,tx,Scope(number.Module,number.Operation),number.Template.Mode,number.Template.Id,number.Number,ct,number.Module==16?Application.DalberaExcelRules.SeriesNumber:null,number.Module==16?16:0,false);}
    /// <summary>
    /// Headers are lowercased with Turkish culture and dotless ı is then mapped to i. For example,
    /// "CARI KODU" becomes "cari kodu" and matches the same keywords as "Cari Kodu".
    /// </summary>
    internal async Task<object> Validate(DalberaExcelPreview input,CancellationToken ct){using var table=input.Table.ToTable();var cells=new Application.DalberaExcelCells(table);var warnings=new List<string>();var errors=new List<string>();int customerMissing=0,materialMissing=0,salesMissing=0;var names=input.Table.Headers.Select(h=>h.ToLower(CultureInfo.GetCultureInfo("tr-TR")).Replace('ı','i')).ToArray();
        // Missing columns only produce warnings. A missing price column is allowed, because rows
        // may carry totals instead.
        if(!names.Any(n=>n.Contains("cari")&&n.Contains("kod")))warnings.Add("Cari Kodu kolonu bulunamadı.");if(!names.Any(n=>(n.Contains("malzeme")||n.Contains("stok"))&&n.Contains("kod")))warnings.Add("Malzeme/Stok Kodu kolonu bulunamadı.");if(!names.Any(n=>n.Contains("miktar")||n.Contains("adet")||n.Contains("litre")))warnings.Add("Miktar kolonu bulunamadı.");if(!names.Any(n=>n.Contains("fiyat")||n.Contains("birim")))warnings.Add("Fiyat kolonu bulunamadı; tutarlardan hesaplanabilir.");
        using var tx=db.BeginTransaction(IsolationLevel.Serializable);var index=0;foreach(DataRow row in table.Rows){index++;var customer=Application.DalberaExcelRules.Code(cells.GetCellValue(row,Application.DalberaExcelAliases.Validation["cariKodu"]));var material=Application.DalberaExcelRules.Code(cells.GetCellValue(row,Application.DalberaExcelAliases.Validation["malzemeKodu"]));
            // A code counts as missing only when neither an exact nor a trimmed match exists and
            // creation is off. Find still applies Demand, so an inaccessible match throws and ends
            // validation.
            if(string.IsNullOrWhiteSpace(customer))Err("Cari kodu boş.");else if(await Find("Cariler","CariId","Kodu=@code OR LTRIM(RTRIM(Kodu))=@code",tx,ct,("@code",customer.Trim()))==null&&!input.Options.CreateCustomer){Err("Cari bulunamadı: "+customer);customerMissing++;}
            if(string.IsNullOrWhiteSpace(material))Err("Malzeme kodu boş.");else if(await Find("Malzemeler","MalzemeId","Kodu=@code OR LTRIM(RTRIM(Kodu))=@code",tx,ct,("@code",material.Trim()))==null&&!input.Options.CreateMaterial){Err("Malzeme bulunamadı: "+material);materialMissing++;}
            // A row fails pricing only when the unit price and all three totals are each zero or
            // below.
            if(cells.GetDecimalValue(row,Application.DalberaExcelAliases.Validation["miktar"])<=0)Err("Miktar 0 veya negatif.");if(cells.GetDecimalValue(row,Application.DalberaExcelAliases.Validation["fiyat"])<=0&&cells.GetDecimalValue(row,Application.DalberaExcelAliases.Validation["netTutar"])<=0&&cells.GetDecimalValue(row,Application.DalberaExcelAliases.Validation["genelToplam"])<=0&&cells.GetDecimalValue(row,Application.DalberaExcelAliases.Validation["brutTutar"])<=0)Err("Fiyat bulunamadı ve hesaplanamadı.");
            // A blank salesperson counts as missing even when creation is on, because Sales
            // rejects a blank name.
            var person=cells.GetCellValue(row,Application.DalberaExcelAliases.Validation["personelAdi"]);if(string.IsNullOrWhiteSpace(person)){Err("Satış Tems(Plasiyer) Adı boş; kaynakta zorunlu.");salesMissing++;}else if(await Find("Plasiyer","PlasiyerId","Adi=@name OR Kodu=@name OR LTRIM(RTRIM(Adi))=@name OR LTRIM(RTRIM(Kodu))=@name",tx,ct,("@name",person.Trim()))==null&&!input.Options.CreateSalesperson){Err("Satış Tems(Plasiyer) bulunamadı: "+person);salesMissing++;}
            // validRecords is every table row and inaccessibleCount is the number of error
            // messages. Only the first ten messages are returned, and the rest are counted.
            void Err(string v)=>errors.Add("Satır "+index+": "+v);}await tx.CommitAsync(ct);return new{validRecords=table.Rows.Count,inaccessibleCount=errors.Count,missingCustomers=customerMissing,missingMaterials=materialMissing,missingSalespeople=salesMissing,warnings,errors=errors.Take(10),additionalErrorCount=Math.Max(0,errors.Count-10)};}
    /// <summary>
    /// Stores the replanned Version as State without checking what changed, so the resealed ticket
    /// passes Execute's comparison as long as nothing changes again.
    /// </summary>
    internal async Task<object> Refresh(DalberaExcelExecute input,Dictionary<string,object> company,Func<CancellationToken,Task> reauthorize,CancellationToken ct){var snapshot=Open(input.Ticket);using var tx=db.BeginTransaction(IsolationLevel.Serializable);var plan=await Plan(snapshot.Group,snapshot.Options,company,snapshot.ManualNumber,tx,ct);snapshot=snapshot with{State=plan.Version};await reauthorize(ct);await tx.CommitAsync(ct);return View(snapshot,plan);} }
