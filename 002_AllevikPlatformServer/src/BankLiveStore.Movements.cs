/*
 * Copies live bank-service movements into the temporary live table and links them to ERP bank
 * movements. Stage checks a fetched batch against the session scope and the selected account, then
 * inserts only the movements not stored yet, all in one serializable transaction. StoredMovements
 * reads those rows back with added debit, credit and version fields. UnmatchedPosting,
 * PostingSnapshot and Prepare load one live row and reject it if it is already matched or its
 * amount is zero; Prepare also builds the data for a new document. LinkCreated and Link tie a live
 * row to an ERP movement, and WriteLink updates both rows and writes a log entry inside the
 * caller's transaction.
 */
using System.Data; using System.Globalization; using Microsoft.Data.SqlClient; using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

sealed partial class BankLiveStore
{
    /// <summary>
    /// Links run inside the caller's transaction t. When manual is false, CanMatch must also accept
    /// the live row, the target and the account before anything is written.
    /// </summary>
    async Task Link(SqlTransaction t, Dictionary<string,object?> live, Dictionary<string,object?> target,
        BankLiveBalanceRow account, CancellationToken ct, bool manual = false)
    {
        // The live row must not be matched, and the target must not already point at a live row.
        // Either side being linked makes this a conflict (409), so one live row maps to at most
        // one ERP movement.
        if (live.GetValueOrDefault("Eslendi") is true || I(live,"EslenenBankaHareketId") > 0 || I(target,"CanliHareketId") > 0 ||
            (!manual && !CanMatch(live,target,account)))
            throw new CardRuleException("Hareket eşlenmiş veya tutar/yön uyuşmuyor.",409);
        // UPDLOCK and HOLDLOCK keep the lock on the matching range until t ends. Another
        // transaction therefore cannot link a second live row to the same target between this
        // check and the write.
        var using2 = await Rows(t,"SELECT Id FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Eslendi=1 AND EslenenBankaHareketId=@target",ct,("@company",context.Company),("@target",I(target,"ID")));
        if (using2.Count > 0) throw new CardRuleException("ERP hareketi başka bir kayıtla eşlenmiş.",409);
        await WriteLink(t,live,target,false,ct);
    }

    /// <summary>
    /// Undo is true to clear a link and false to set one. The same date-lock check, schema
    /// validation and log entry run in both directions.
    /// </summary>
    async Task WriteLink(SqlTransaction t, Dictionary<string,object?> live,
        Dictionary<string,object?> target, bool undo, CancellationToken ct)
    {
        // The dates are the movement date and the target's Tarih, with Tarih falling back to the
        // movement date. Distinct drops the duplicate, so the period check runs once when both
        // dates are the same.
        var movementDate=(DateTime)live["IslemZamaniDT"]!;var dates=new[]{movementDate,target.GetValueOrDefault("Tarih") as DateTime? ?? movementDate}.Distinct();
        // A ModulKitleme row for module -1 or 7 whose Baslangic..Bitis range covers either date
        // blocks the change.
        foreach(var date in dates){var locks=await Rows(t,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,7) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",context.Company),("@date",date));if(locks.Count>0)throw new CardRuleException("Banka tarihi kilitli dönemdedir.",409);}
        // On undo every link field is reset to 0. On link, the document id is BankaFisId when it
        // is positive and HareketBelgeId otherwise.
        var values=new Dictionary<string,object?>{["Eslendi"]=!undo,["EslenenBankaHareketId"]=undo?0:I(target,"ID"),
            ["EslenenBankaFisId"]=undo?0:(I(target,"BankaFisId")>0?I(target,"BankaFisId"):I(target,"HareketBelgeId")),
            ["EslemeTuru"]=undo?0:I(target,"Turu"),["EsleyenKullanici"]=context.UserName+" · Web App",["EslemeTarihi"]=DateTime.Now};
        // Validate is passed false here, where an existing row is updated. Stage passes true when
        // it inserts a new row.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,t,"BankaHareketCanliTempOb",timeout,ct),values,false);
        await SqlRecordWriter.Write(connection,t,"BankaHareketCanliTempOb","Id",I(live,"Id"),values,timeout,ct);
        // The back-reference on the ERP movement is set to the live row Id, or to null on undo.
        // The two tables then point at each other.
        await SqlRecordWriter.Write(connection,t,"BankaHareketleri","ID",I(target,"ID"),new Dictionary<string,object?>{["CanliHareketId"]=undo?null:I(live,"Id")},timeout,ct);
        await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,7,0,I(live,"Id"),
            undo?"Canlı banka eşleştirmesi geri alındı":"Canlı banka hareketi eşleştirildi",false,ct);
    }

    /// <summary>
    /// The account must be one that Accounts returns for the current context; any other id is
    /// reported as access denied rather than as an empty list.
    /// </summary>
    internal async Task<List<Dictionary<string,object?>>> StoredMovements(int accountId, CancellationToken ct)
    {
        var account=(await Accounts(null,ct)).SingleOrDefault(a=>a.Id==accountId)??throw new ErpAccessDeniedException();
        var rows=await SqlRowReader.Read(connection,null,"SELECT * FROM dbo.BankaHareketCanliTempOb WHERE SirketKodu=@company AND BankaHesapErpId=@account ORDER BY IslemZamaniDT,Id",timeout,ct,
            ("@company",context.Company),("@account",accountId));
        // The signed amount is split into its two sides. For example, -150.25 gives Borc 150.25
        // and Alacak 0, and 80 gives Borc 0 and Alacak 80.
        foreach(var row in rows){row["WebVersion"]=CashCardStore.Version(row);var signed=Convert.ToDecimal(row.GetValueOrDefault("TutarEksiArti") ?? 0);
            row["WebSignedAmount"]=signed.ToString(CultureInfo.InvariantCulture);row["Borc"]=signed<0?-signed:0m;row["Alacak"]=signed>0?signed:0m;row["BKodu"]=account.Code;row["BAdi"]=account.Name;}
        return rows;
    }

    /// <summary>
    /// Returns (inserted count, count already stored). verifySource runs just before commit, so an
    /// exception from it leaves nothing written.
    /// </summary>
    internal async Task<(int,int)> Stage(BankLiveImport input,
        IReadOnlyList<Dictionary<string,object?>> movements,
        CancellationToken ct, Action? verifySource = null)
    {
        // The import must carry the same user, company and company id as the current session.
        if (input.Scope != $"{context.UserId}:{context.Company}:{context.CompanyId}")
            throw new CardRuleException("Şirket veya kullanıcı oturumu değişti.", 409);
        // A batch with more than 10000 movements, or with any HareketId repeated, is rejected
        // whole before a transaction opens.
        if (movements.Count > 10000 || movements.GroupBy(m => Convert.ToInt32(m["HareketId"])).Any(g => g.Count() > 1))
            throw new CardRuleException("Banka hareket yanıtı fazla veya mükerrer kayıt içeriyor.", 409);
        using var t = connection.BeginTransaction(IsolationLevel.Serializable);
        var account=(await Accounts(t,ct)).SingleOrDefault(a=>a.Id==input.AccountId)??throw new ErpAccessDeniedException();
        if(account.Version!=input.Version)throw new CardRuleException("Banka hesabı değişti. Listeyi yenileyin.",409);
        // The account needs exactly one bank mapping and non-blank IntegrationId and BankId.
        // IntegrationId is the account number that each movement is compared against below.
        if(account.BankMappingCopies!=1||string.IsNullOrWhiteSpace(account.IntegrationId)||string.IsNullOrWhiteSpace(account.BankId))
            throw new CardRuleException("Hesap eşleştirmesi eksik veya mükerrer.",409);
        var schema=await SqlRecordSchema.Read(connection,t,"BankaHareketCanliTempOb",timeout,ct);
        int added=0,existing=0;
        foreach(var movement in movements){
            // Each movement needs a positive int HareketId, a DateTime IslemZamaniDT and a decimal
            // TutarEksiArti. Any other runtime type fails, as does a missing key.
            if(movement.GetValueOrDefault("HareketId") is not int movementId || movementId<=0 ||
                movement.GetValueOrDefault("IslemZamaniDT") is not DateTime || movement.GetValueOrDefault("TutarEksiArti") is not decimal)
                throw new CardRuleException("Hareket kimliği, tarihi veya tutarı eksik.",409);
            var accountNo=Convert.ToString(movement.GetValueOrDefault("HesapNo")); var responseAccountNo=Convert.ToString(movement.GetValueOrDefault("ResponseHesapNo"));
            // Blank account numbers in the movement are accepted. A non-blank one, in either
            // field, must equal IntegrationId.
            if((!string.IsNullOrWhiteSpace(accountNo) && accountNo!=account.IntegrationId) ||
                (!string.IsNullOrWhiteSpace(responseAccountNo) && responseAccountNo!=account.IntegrationId))
                throw new CardRuleException("Servis yanıtındaki hesap, seçilen banka hesabıyla uyuşmuyor.",409);
            if(Normalize(Convert.ToString(movement.GetValueOrDefault("ParaBirimi")))!=Normalize(account.Currency))throw new CardRuleException("Hareket döviz türü banka hesabıyla uyuşmuyor.",409);
            var found=await SqlRowReader.Read(connection,t,"SELECT * FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BankaHesapErpId=@account AND HareketId=@movement",timeout,ct,
                ("@company",context.Company),("@account",account.Id),("@movement",movementId));
            if(found.Count>1)throw new CardRuleException("ERP geçici hareketlerinde mükerrer kayıt var. İşlem durduruldu.",409);
            // A stored movement is counted as existing only if every incoming field equals the
            // stored value under Equal. Any difference stops the whole batch instead of
            // overwriting the row.
            if(found.Count==1){if(movement.Any(p=>!Equal(p.Value,found[0].GetValueOrDefault(p.Key))))
                    throw new CardRuleException("Daha önce alınan banka hareketi serviste değişmiş. Ayrı inceleme gerekir; kayıtların üzerine yazılmadı.",409);existing++;continue;}
            // The incoming fields are copied, and then company, account and an unmatched flag are
            // set. Fields sent by the service under these names are replaced.
            var values=new Dictionary<string,object?>(movement){["SirketKodu"]=context.Company,["BankaHesapErpId"]=account.Id,["Eslendi"]=false};
            SqlRecordSchema.Validate(schema,values,true);
            var id=await SqlRecordWriter.Write(connection,t,"BankaHareketCanliTempOb","Id",0,values,timeout,ct);
            await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,7,0,id,"Canlı banka hareketi alındı",true,ct);added++;}
        verifySource?.Invoke();
        await t.CommitAsync(ct);return(added,existing);
    }

    /// <summary>
    /// Null matches null or DBNull. Two DateTimes match when they differ by less than 4 ms:
    /// 10:00:00.000 and 10:00:00.003 match, but .000 and .004 do not. Everything else uses
    /// object.Equals, so values of different types do not match.
    /// </summary>
    static bool Equal(object? a,object? b)=>a is null?b is null or DBNull:
        a is DateTime d1&&b is DateTime d2?Math.Abs((d1-d2).TotalMilliseconds)<4:object.Equals(a,b);

    /// <summary>
    /// This loads the live row outside any transaction and returns it with its account, refusing
    /// rows that are matched or zero.
    /// </summary>
    internal async Task<(Dictionary<string, object?> Row, BankLiveBalanceRow Account)> UnmatchedPosting(int id, CancellationToken ct)
    {
        var (live, account) = await LiveRow(id, null, ct);
        if (live.GetValueOrDefault("Eslendi") is true || I(live, "EslenenBankaHareketId") > 0 || N(live, "TutarEksiArti") == 0)
            throw new CardRuleException("Eşlenmiş veya sıfır tutarlı hareketten yeni belge oluşturulamaz.", 409);
        return (live, account);
    }

    /// <summary>
    /// The live row must still produce the version the client saw, as computed by PostingVersion.
    /// Any change since then is a conflict.
    /// </summary>
    internal async Task<(Dictionary<string,object?> Row,BankLiveBalanceRow Account)> PostingSnapshot(BankLivePosting source,CancellationToken ct)
    {
        var (live,account)=await LiveRow(source.MovementId,null,ct);
        if(PostingVersion(live,account)!=source.Version||live.GetValueOrDefault("Eslendi") is true||I(live,"EslenenBankaHareketId")>0||N(live,"TutarEksiArti")==0)
            throw new CardRuleException("Canlı hareket veya banka hesabı değişti. Ekranı yenileyin.",409);
        return(live,account);
    }

    internal async Task<object> Prepare(int id, CustomerAccess customerAccess, IReadOnlyList<string> ownTaxes, CancellationToken ct,
        bool suggestCustomer = true, string? defaultDepartment = null)
    {
        var (live, account) = await LiveRow(id, null, ct);
        if (live.GetValueOrDefault("Eslendi") is true || I(live, "EslenenBankaHareketId") > 0 || N(live, "TutarEksiArti") == 0)
            throw new CardRuleException("Eşlenmiş veya sıfır tutarlı hareketten yeni belge oluşturulamaz.", 409);
        var customer = suggestCustomer
            ? SuggestPreparationCustomer(live, await ReadPreparationCustomers(ct), customerAccess, ownTaxes)
            : null;
        var amount = N(live, "TutarEksiArti");
        // The ?? fallbacks apply only when the value is null or the key is absent. A DBNull value
        // is not null, so it would not fall through to IslemAciklama or IslemNo.
        return new
        {
            Id = id, Version = PostingVersion(live, account), Department = defaultDepartment,
            BankAccountId = account.Id, CurrencyId = account.CurrencyId, Date = live["IslemZamaniDT"],
            Amount = Math.Abs(amount).ToString(CultureInfo.InvariantCulture), Outgoing = amount < 0,
            Description = live.GetValueOrDefault("Aciklama") ?? live.GetValueOrDefault("IslemAciklama"),
            ReceiptNo = live.GetValueOrDefault("MakbuzNo"), TransactionNo = live.GetValueOrDefault("IslemNo"),
            DocumentNo = live.GetValueOrDefault("DekontNo") ?? live.GetValueOrDefault("IslemNo"),
            Customer = customer == null ? null : new { Id = I(customer, "CariId"), Code = customer["Kodu"], Name = customer["Adi"], SalesRepId = I(customer, "PlasiyerId") },
            PostingTypes = BankLiveContextRules.PostingTypes(amount)
        };
    }

    /// <summary>
    /// The left join returns one row for each customer bank account. A customer with two IBANs
    /// appears twice, and one with none appears once with a null IBAN.
    /// </summary>
    async Task<PreparationCustomers> ReadPreparationCustomers(CancellationToken ct)
    {
        var rows = await Rows(null, "SELECT c.CariId,c.Kodu,c.Adi,c.PlasiyerId,c.YetkiKodu,c.BolumKodu,c.Turu,c.VergiNo,c.TckNo,b.BankaIban FROM dbo.Cariler c LEFT JOIN dbo.CariBankaHesaplari b ON b.CariId=c.CariId WHERE c.SirketKodu=@company AND c.Aktif=1", ct, ("@company", context.Company));
        // The company's own IBANs are normalized into a set, so they can be told apart from
        // customer IBANs.
        var ownIbans = (await Rows(null, "SELECT Iban FROM dbo.BankaHesaplari WHERE SirketKodu=@company", ct, ("@company", context.Company)))
            .Select(r => BankLiveMatchingRules.NormalizeIban(Convert.ToString(r["Iban"]))).ToHashSet();
        return new PreparationCustomers(rows, ownIbans);
    }

    /// <summary>
    /// This runs in the transaction that created the ERP movement targetId. The live row is
    /// reloaded inside t and its version checked again before linking.
    /// </summary>
    internal async Task LinkCreated(SqlTransaction t, BankLivePosting posting, int targetId, CancellationToken ct,
        bool posSettlement = false)
    {
        var (live, account) = await LiveRow(posting.MovementId, t, ct);
        if (PostingVersion(live, account) != posting.Version)
            throw new CardRuleException("Canlı hareket veya banka hesabı değişti. Ekranı yenileyin.",409);
        // The new movement must be one of the candidates that Targets returns for this live row.
        // Otherwise it is on a different account or date.
        var rows = await Targets(live, t, ct);
        var target = rows.SingleOrDefault(r => I(r, "ID") == targetId)
            ?? throw new CardRuleException("Oluşturulan banka hareketi canlı kayıtla aynı hesap/tarihte değil.", 409);
        if (posSettlement)
        {
            // A POS settlement target must be a transfer line with Turu 7 and HareketModul 7.
            if (I(target, "Turu") != 7 || I(target, "HareketModul") != 7 ||
                target.GetValueOrDefault("VirmanSatirHareketi") is not true)
                throw new ArgumentException("POS çözümünün ticari hesap hareketi doğrulanamadı.");
            // The copy passed to Link has a zero Komisyon. The row read from Targets is left
            // unchanged.
            target = new Dictionary<string, object?>(target) { ["Komisyon"] = 0m };
        }
        await Link(t, live, target, account, ct);
    }
}
