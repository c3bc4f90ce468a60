/*
 * Handles deleting bank vouchers and the DBS side of saving and deleting them. Delete works in its
 * own serializable transaction or in one the caller passes in. It checks the voucher against a
 * version built from its record graph, logs a summary, undoes the links for that voucher type, and
 * then removes the movements and the header. The DBS helpers read records under update and hold
 * locks, check DBS lines on save (PrepareDbs, with DbsRate giving the rate), reopen records on
 * delete (ReverseDbs) and close them on save (CloseDbs). PrepareDbs and CloseDbs pass the
 * transaction field on, so it must be set before they run.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;
internal sealed partial class BankVoucherStore
{
    /// <summary>
    /// An id of zero means there is no reference and passes. A negative id is rejected. A positive
    /// id must match exactly one row of the given table in the current company, read with HOLDLOCK
    /// so the row stays locked for the rest of the transaction.
    /// </summary>
    private async Task Reference(string table, string key, int id, CancellationToken ct)
    {
        if (id < 0 || id > 0 && (await Rows($"SELECT [{key}] FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@company",ct,("@id",id),("@company",Bank.Company))).Count!=1)
            throw new ArgumentException("Proje/plasiyer bu şirkette bulunamadı.");
    }
    /// <summary>
    /// Passes the id to Open with a second argument of 0; what that argument selects is decided
    /// inside Open.
    /// </summary>
    internal async Task<object> DeletePreview(int id, CancellationToken ct)
    {
        return await Open(id,0,ct);
    }
    /// <summary>
    /// When external is null, the method owns a serializable transaction and commits it only as the
    /// last step. On an exception the transaction is never committed, and the using disposal rolls
    /// it back. With an external transaction, committing is left to the caller. The scope check and
    /// the first verifySource run before any reads.
    /// </summary>
    internal async Task Delete(BankVoucherCommand input, CancellationToken ct,SqlTransaction? external=null)
    {
        if(input.Id<=0||input.Scope!=context.Scope)throw new CardRuleException("Kullanıcı/şirket/dönem değişti.");verifySource();using var owned=external==null?(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct):null;var t=external??owned!;transaction=t;
        try
        {
            // The version the caller sent is compared with a fresh graph read inside this
            // transaction, so a voucher that changed since it was previewed is refused instead of
            // deleted.
            var h=await Header(input.Id,ct);var items=await Movements(input.Id,ct);if(input.Version!=Version(await Graph(input.Id,ct)))throw new CardRuleException("Fiş veya bağlı kayıtlar değişti; silmeyi yeniden başlatın.");await GuardExisting(h,items,ct);
            int type=I(h,"Turu");
            // Bank and customer names for the log are read before anything is deleted, while those
            // rows still exist.
            var banks = await ErpBusinessLog.BankAccountNames(connection, t, timeout, Bank.Company,
                items.Select(row => I(row, "BankaId")), context.Code, context.Department, ct);
            List<string>customers=[];foreach(int id in items.Select(r=>I(r,"CariId")).Where(id=>id>0).Distinct()){var c=await Customer(id,false,ct);customers.Add(ErpBusinessLog.RecordName(c["Kodu"],c["Adi"]));}
            // For a hidden document the description is passed as null, which keeps it out of the
            // log text.
            string details=ErpBusinessLog.Document(h["Tarih"],h["No"],BankRules.TypeName(type),N(h,"Tutar"),
                string.Join(", ",customers),null,banks,B(h,"GizliBelge")?null:h.GetValueOrDefault("Aciklama"),"Tutar (TL)");
            // For DBS payments, the linked customer movements are released and deleted first, and
            // then the DBS records are reopened, all before the bank movements are removed.
            if(type is(int)BankVoucherType.CreditCardDbsPayment or (int)BankVoucherType.CreditCardDbsLinkedPayment){var dbsCustomers=await Customers(items,ct);await ReleaseDbsCustomers(dbsCustomers,ct);await ReverseDbs(items,ct);}
            if(type is(int)BankVoucherType.BillPayment or (int)BankVoucherType.CreditCardPayment)await ReversePayments(type,input.Id,ct);
            // Dependent records are undone first, then the movements, then the header. Only after
            // that come the log entry and a second verifySource, and the commit happens last.
            if(type==(int)BankVoucherType.MerchantPayment)await ReversePos(input.Id,ct);await Remove(items,ct);await Execute("DELETE dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",input.Id),("@company",Bank.Company));await ErpBusinessLog.Write(connection,t,timeout,Bank.Company,Bank.UserId,Bank.UserName,(int)ErpDocModuleKind.Bank,type,input.Id,"Banka fişi sildi",false,ct,true,details:details);verifySource();if(owned!=null)await t.CommitAsync(ct);
        }finally{transaction=null;}
    }
    /// <summary>
    /// Tries the date and up to five earlier days, six lookups in all, and returns the nearest day
    /// with a positive rate. Example: d=0 checks the voucher date, d=1 the day before, and so on.
    /// The date bound stops the loop before it steps below its earliest allowed day. If nothing is
    /// found it returns a zero rate with null, so callers must check Value.
    /// </summary>
    internal static async Task<ErpCurrencyRate> DbsRate(SqlConnection connection,SqlTransaction transaction,string company,int currency,DateTime date,int timeout,CancellationToken ct)
    {
        for(int d=0;d<=5&&date.Date>=new DateTime(1753,1,1).AddDays(d);d++){var r=await ErpCurrencyRateReader.Read(connection,transaction,company,currency,date.Date.AddDays(-d),false,5,timeout,ct);if(r.Value>0)return r;}return new(0,null);
    }
    internal async Task<object> DbsCandidates(int type,string? search,CancellationToken ct)
    {
        // DBS records store the voucher type minus 50. Only the two DBS voucher types are accepted
        // here, and @type receives type-50.
        if(type is not(int)BankVoucherType.CreditCardDbsPayment and not(int)BankVoucherType.CreditCardDbsLinkedPayment)throw new ArgumentException("DBS türü geçersiz.");
        if(search?.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        // An empty search matches every row. Otherwise CHARINDEX looks for the text in the number,
        // document number, customer name and customer code joined with spaces. Closed records and
        // inactive banks or customers are dropped; NULL flags count as open and active.
        var rows=await Rows("SELECT d.Id recordId,d.No code,d.BelgeNo,d.Tarih,d.VadeTarihi,d.TutarTRY,d.BolumKodu,d.DovizTutar,d.DovizTuru,d.DovizKuru,\r\n    b.ID bankId,b.YetkiKodu bankCode,c.CariId customerId,c.Adi name,c.Kodu customerNumber,c.YetkiKodu customerCode,c.Turu customerType\r\nFROM dbo.BankaDbsKayitlari d JOIN dbo.BankaDbsTanimlari t ON t.Id=d.TanimId AND t.SirketKodu=d.SirketKodu\r\nJOIN dbo.BankaHesaplari b ON b.ID=t.BankaHesapId AND b.SirketKodu=d.SirketKodu\r\nJOIN dbo.Cariler c ON c.CariId=d.CariId AND c.SirketKodu=d.SirketKodu\r\nWHERE d.SirketKodu=@company AND d.Turu=@type AND ISNULL(d.Kapandi,0)=0 AND ISNULL(b.Aktif,1)=1 AND ISNULL(c.Aktif,1)=1\r\nAND (@search=N'' OR CHARINDEX(@search,ISNULL(d.No,N'')+N' '+ISNULL(d.BelgeNo,N'')+N' '+ISNULL(c.Adi,N'')+N' '+ISNULL(c.Kodu,N''))>0) ORDER BY d.No,d.Id",ct,("@company",Bank.Company),("@type",type-50),("@search",search??""));
        // context filters run in memory after the query, so SQL returns every match, and at most
        // 101 rows are kept. A missing rate shows as 1, and amounts use invariant formatting.
        return new
        {
            data=rows.Where(r=>context.Department(r["BolumKodu"])&&context.Code(r["bankCode"])&&context.Code(r["customerCode"])&&(!Bank.Access.HiddenTypes.Contains(Convert.ToInt16(r["customerType"]??0))||Bank.Access.Unrestricted)).Take(101).Select(r=>new{recordId=r["recordId"],code=$"{r["code"]} #{r["recordId"]}",name=r["name"],documentNumber=r["BelgeNo"],date=r["Tarih"],dueDate=r["VadeTarihi"],amount=Convert.ToDecimal(r["TutarTRY"]??0).ToString(CultureInfo.InvariantCulture),rate=Convert.ToDecimal(r["DovizKuru"]??1).ToString(CultureInfo.InvariantCulture),customerNumber=r["customerNumber"],bankId=r["bankId"],customerId=r["customerId"],currencyId=r["DovizTuru"],currencyAmount=Convert.ToDecimal(r["DovizTutar"]??0).ToString(CultureInfo.InvariantCulture)})
        };
    }
    /// <summary>
    /// A row missing from this company raises access denied, so an id from another company looks
    /// the same as an absent one. UPDLOCK with HOLDLOCK keeps the record locked until the
    /// transaction ends.
    /// </summary>
    private async Task<Dictionary<string,object?>> Dbs(int id,CancellationToken ct){var r=await Rows("SELECT * FROM dbo.BankaDbsKayitlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",Bank.Company));return r.SingleOrDefault()??throw new ErpAccessDeniedException();}
    /// <summary>
    /// For each DBS id, collects customer movements of types 75 and 76 whose source bank movement
    /// no longer exists. Each such row must be in this company and department and pass the
    /// hidden-document check, and its customer must match the DBS record's. Any failure throws
    /// instead of skipping the row.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> DbsOrphanCustomers(List<Dictionary<string,object?>>items,CancellationToken ct){var result=new List<Dictionary<string,object?>>();foreach(int dbs in items.Select(h=>I(h,"DbsKayitId")).Where(id=>id>0).Distinct()){var orphan=await Rows("SELECT c.* FROM dbo.CariHareketleri c WITH(UPDLOCK,HOLDLOCK) WHERE c.HareketModul=7 AND c.DbsKayitId=@dbs AND c.Turu IN(75,76) AND NOT EXISTS(SELECT 1 FROM dbo.BankaHareketleri h WITH(HOLDLOCK) WHERE h.ID=c.HareketBelgeId)",ct,("@dbs",dbs));foreach(var r in orphan){if(S(r,"SirketKodu")!=Bank.Company||!context.Department(r["BolumKodu"])||(B(r,"GizliBelge")&&!context.CanHidden))throw new ErpAccessDeniedException();var d=await Dbs(dbs,ct);if(I(d,"CariId")!=I(r,"CariId"))throw new CardRuleException("DBS kapanış satırının cari bağlantısı uyuşmuyor.");await Customer(I(r,"CariId"),false,ct);result.Add(r);}}return result;}
    private async Task ReleaseDbsCustomers(List<Dictionary<string,object?>>customers,CancellationToken ct)
    {
        // Releases run once per customer with that customer's movement IDs, and all of them finish
        // before the next loop deletes any row.
        foreach(var group in customers.GroupBy(r=>I(r,"CariId")))await new SpecialAccountClosingStore(connection,Bank,context.CanHidden,timeout,()=>{},null).ReleaseSource(group.Key,group.Select(r=>I(r,"ID")).ToArray(),transaction,ct);
        foreach(var r in customers)await Execute("DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(r,"ID")),("@company",Bank.Company));
    }
    /// <summary>
    /// Returns an empty array for non-DBS types. Otherwise it lists the DBS records in id order,
    /// then for each customer movement its special-account links and every movement those links
    /// point to, also sorted by id. The same data therefore always yields the same sequence, and
    /// the rows it reads stay locked.
    /// </summary>
    private async Task<object[]> DbsGraph(Dictionary<string,object?>header,List<Dictionary<string,object?>>items,CancellationToken ct)
    {int type=I(header,"Turu");if(type is not(int)BankVoucherType.CreditCardDbsPayment and not(int)BankVoucherType.CreditCardDbsLinkedPayment)return[];var result=new List<object>();foreach(int id in items.Select(h=>I(h,"DbsKayitId")).Distinct().OrderBy(x=>x))result.Add(await Dbs(id,ct));
        foreach(var customer in await Customers(items,ct)){var links=await Rows("SELECT * FROM dbo.CariOzelHesap WITH(UPDLOCK,HOLDLOCK) WHERE CariHareketBorcId=@id OR CariHareketAlacakId=@id ORDER BY Id",ct,("@id",I(customer,"ID")));List<object>rowsList=[];foreach(int id in links.SelectMany(l=>new[]{I(l,"CariHareketBorcId"),I(l,"CariHareketAlacakId")}).Distinct().OrderBy(x=>x))rowsList.AddRange(await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id",ct,("@id",id)));result.Add(new{customerId=I(customer,"ID"),links,rows=rowsList});}return result.ToArray();}
    /// <summary>
    /// A voucher with Durumu 0 must have exactly one movement; any other status must have none.
    /// </summary>
    private async Task GuardDbsExisting(Dictionary<string,object?>header,List<Dictionary<string,object?>>items,CancellationToken ct)
    {if(items.Count!=(I(header,"Durumu")==0?1:0))throw new CardRuleException("DBS fişinin hareket sayısı uyuşmuyor.");
        // Each movement's DBS record must already be closed and must match the header type minus
        // 50, the customer and the definition. The movement must not carry VirmanSatirHareketi,
        // and any other bank movement on the same DBS record also blocks the delete.
        foreach(var h in items){var dbs=await Dbs(I(h,"DbsKayitId"),ct);if(!B(dbs,"Kapandi")||I(dbs,"Turu")!=I(header,"Turu")-50||I(dbs,"CariId")!=I(h,"CariId")||I(dbs,"TanimId")!=I(h,"DbsTanimId")||B(h,"VirmanSatirHareketi"))throw new CardRuleException("DBS bağlantısı veya kapanış durumu değişmiş.");var other=await Rows("SELECT ID FROM dbo.BankaHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE DbsKayitId=@dbs AND ID<>@id",ct,("@dbs",I(dbs,"Id")),("@id",I(h,"ID")));if(other.Count>0)throw new CardRuleException("DBS kaydına başka banka hareketi bağlı.");}
    }

    private async Task<BankVoucherLine>PrepareDbs(BankVoucherSave input,BankVoucherLine line,List<Dictionary<string,object?>>oldItems,CancellationToken ct)
    {
        var dbs=await Dbs(line.DbsRecordId,ct);
        if(!context.Department(dbs["BolumKodu"]))throw new ErpAccessDeniedException();
        // A closed record is accepted only when this voucher's existing movements already point to
        // it, so a saved voucher can be saved again without reopening its record.
        if(I(dbs,"Turu")!=input.Type-50||B(dbs,"Kapandi")&&!oldItems.Any(h=>I(h,"DbsKayitId")==line.DbsRecordId))throw new CardRuleException("DBS kaydı kapanmış veya fiş türüyle uyuşmuyor.");
        var def=((await Rows("SELECT * FROM dbo.BankaDbsTanimlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",I(dbs,"TanimId")),("@company",Bank.Company))).SingleOrDefault()??throw new ErpAccessDeniedException());
        // The bank must be the account set in the definition, and commission, counter bank and
        // accounting account must all be zero.
        if(line.BankId!=I(def,"BankaHesapId")||line.Commission!=0||line.CounterBankId!=0||line.AccountingAccountId!=0)throw new ArgumentException("DBS tanımındaki banka hesabı kullanılmalıdır; komisyon/karşı hesap girilemez.");
        if(line.ForeignAmount<=0||line.CurrencyId<=0)throw new ArgumentException("DBS döviz türü ve tutarını kontrol edin.");
        // With Status 1 only the customer is filled in; the rate and amount stay as they were
        // given.
        if(input.Status==1)return line with{CustomerId=I(dbs,"CariId")};
        var rate=await DbsRate(connection,transaction!,Bank.Company,line.CurrencyId,input.Date,timeout,ct);
        if(rate.Value<=0)throw new CardRuleException("DBS için satış kuru bulunamadı. Fiş tarihi ve önceki beş günün ERP döviz kurlarını kontrol edin; kayıt yapılmadı.");
        // Amount is the foreign amount times the rate; for 250 at 32.5 it becomes 8125.
        return line with{CustomerId=I(dbs,"CariId"),Rate=rate.Value,Amount=line.ForeignAmount*rate.Value};
    }
    /// <summary>
    /// Reopens each distinct linked DBS record once and skips ids of zero or less.
    /// </summary>
    private async Task ReverseDbs(List<Dictionary<string,object?>>items,CancellationToken ct)
    {foreach(int id in items.Select(h=>I(h,"DbsKayitId")).Where(id=>id>0).Distinct())await Execute("UPDATE dbo.BankaDbsKayitlari SET Kapandi=0 WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",Bank.Company));}
    /// <summary>
    /// Finds customer movements of types 77 and 78 tied to this record through both the document id
    /// and the DBS id.
    /// </summary>
    private async Task CloseDbs(int id,CancellationToken ct)
    {var rows=await Rows("SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketModul=7 AND HareketBelgeId=@id AND DbsKayitId=@id AND Turu IN(77,78)",ct,("@id",id));
        // Each row must be in this company, unapproved, not posted to accounting and fully open,
        // with AcikTutar equal to Tutar. DemandNone is called on references through the four
        // listed columns before the row is deleted.
        foreach(var r in rows){if(S(r,"SirketKodu")!=Bank.Company||B(r,"Onaylandi")||B(r,"Muhasebelesti")||N(r,"AcikTutar")!=N(r,"Tutar"))throw new CardRuleException("Geçici DBS cari hareketi bağlı/onaylı veya kapanmış.");await SqlRecordReferenceGuard.DemandNone(connection,transaction!,timeout,"CariHareketleri","ID",I(r,"ID"),new[]{"CariHareketId","KarsiIslemCariHareketId","CariHareketBorcId","CariHareketAlacakId"},(_,_,_)=>false,ct);await Execute("DELETE dbo.CariHareketleri WHERE ID=@id AND SirketKodu=@company",ct,("@id",I(r,"ID")),("@company",Bank.Company));}
        // The record is marked closed even when no matching rows were found.
        await Execute("UPDATE dbo.BankaDbsKayitlari SET Kapandi=1 WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@company",Bank.Company));}
}
