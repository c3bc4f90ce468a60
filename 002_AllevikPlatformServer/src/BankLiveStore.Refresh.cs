/*
 * Refreshes live bank balances and the live bank account directory for the current company, with
 * every write done inside a serializable transaction. Refresh checks the session scope and the
 * account versions the client saw, matches local ERP bank accounts to remote accounts, and writes
 * balances through WriteBalances. Directory reads the stored live rows, links each one to a unique
 * local account, converts balances to TRY, and returns a token built by DirectoryToken.
 * RefreshDirectory requires that same token, upserts the remote rows, and then writes balances
 * only for the local accounts it touched. Each written row gets a business-log entry in the same
 * transaction.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;
using System.Data;
using System.Data.Common;
namespace Allevik.Platform.Server;

/// <summary>Write-access adapter for the live bank mapping/balance contract.</summary>
internal sealed partial class BankLiveStore
{
    /// <summary>Preview matches without touching local balances.</summary>
    internal static List<BankLiveMatch> Match(IReadOnlyList<BankLiveBalanceRow> local, IReadOnlyList<BankLiveAccount> remote, string provider) =>
        local.Select(a=>BankLiveMatcher.Match(a,remote,provider)).ToList();

    /// <summary>
    /// Returns how many account balances were written. verifySource runs after the writes but
    /// before the commit, so if it throws, the transaction is disposed uncommitted and every update
    /// rolls back.
    /// </summary>
    internal async Task<int> Refresh(BankLiveRefresh input,IReadOnlyList<BankLiveBalanceRow> snapshot,IReadOnlyList<BankLiveAccount> remote,string provider,DateTime queried,CancellationToken ct,Action? verifySource=null)
    {
        // The scope is user id, company and company id joined by colons, so a change to any of
        // them since the screen opened gives a 409.
        if(input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}") throw new CardRuleException("Şirket veya kullanıcı oturumu değişti. Ekranı yeniden açın.",409);
        // Accepts between 1 and 2000 selected accounts.
        if(input.Versions==null||input.Versions.Count==0||input.Versions.Count>2000) throw new ArgumentException("Yenilenecek hesapları seçin.");
        // Serializable isolation keeps the accounts read here from changing between the version
        // check and the update.
        using var t=connection.BeginTransaction(IsolationLevel.Serializable);
        // A selected id must appear in both the locked current list and the client snapshot with
        // the same version. For example, if the client sent version 5 for account 12 and the row
        // is now at version 6, the call throws.
        var all=await Accounts(t,ct);foreach(var pair in input.Versions){var a=all.SingleOrDefault(r=>r.Id==pair.Key);var original=snapshot.SingleOrDefault(r=>r.Id==pair.Key);if(a==null||original==null||a.Version!=pair.Value||a.Version!=original.Version)throw new CardRuleException("Banka hesabı değişti veya erişim kapsamı dışında. Listeyi yenileyin.",409);}
        // Matching runs over all locked accounts and is then filtered to the selected ids.
        var matches=Match(all,remote,provider).Where(m=>input.Versions.ContainsKey(m.Account.Id)).ToArray();
        // One unverified match rejects the whole batch rather than being skipped.
        if(matches.Any(m=>!m.Balance.HasValue))throw new CardRuleException("Eşleştirmesi veya döviz türü doğrulanmayan hesap yenilenemez.",409);
        await WriteBalances(t,matches,queried,ct);verifySource?.Invoke();
        await t.CommitAsync(ct);return matches.Length;
    }

    private async Task WriteBalances(SqlTransaction t,IReadOnlyList<BankLiveMatch> matches,DateTime queried,CancellationToken ct)
    {
        // The table schema is read once and reused to validate every match.
        var schema = await SqlRecordSchema.Read(connection, t, "BankaHesaplari", timeout, ct);
        foreach(var match in matches)
        {
            // The bank's own date wins, and the query time is used when the bank gives none.
            var balanceDate = match.BankDate ?? queried;
            // The check runs only when both dates are known. If the stored date is the 10th and
            // the bank reports the 9th, it throws and undoes all rows already updated in this
            // transaction.
            if(match.BankDate!=null && match.Account.StoredDate!=null && balanceDate<match.Account.StoredDate.Value)
                throw new CardRuleException("Servisteki bakiye tarihi kayıtlı tarihten eski. Bakiye korunmuştur.",409);
            // The last argument is the new-record flag, and it is false because this always
            // updates an existing row.
            SqlRecordSchema.Validate(schema,new Dictionary<string,object?>
            {
                ["CanliBakiye"]=match.Balance!.Value,["CanliBakiyeTarihi"]=balanceDate,
                ["DuzeltenKullaniciAdiSoyadi"]=context.UserName+" · Web App"
            },false);
            // Filtering on both ID and SirketKodu means an id from another company updates
            // nothing.
            using var q = new SqlCommand("UPDATE dbo.BankaHesaplari SET CanliBakiye=@balance,CanliBakiyeTarihi=@date,DuzeltenKullaniciId=@user,DuzeltenKullaniciAdiSoyadi=@name,DuzeltmeZamani=@now WHERE ID=@id AND SirketKodu=@company", connection,t);q.CommandTimeout=timeout;
            // The change stamp uses the server's local clock, while the balance date comes from
            // the bank or the query time.
            q.Parameters.AddWithValue("@balance",match.Balance!.Value);q.Parameters.AddWithValue("@date",balanceDate);q.Parameters.AddWithValue("@user",context.UserId);q.Parameters.AddWithValue("@name",context.UserName+" · Web App");q.Parameters.AddWithValue("@now",DateTime.Now);q.Parameters.AddWithValue("@id",match.Account.Id);q.Parameters.AddWithValue("@company",context.Company);await q.ExecuteNonQueryAsync(ct);await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,BusinessLogType.BankAccount,BusinessLogOperation.BalanceRefresh,match.Account.Id,"Canlı banka bakiyesi yenileme",false,ct);
        }
    }

    /// <summary>
    /// With a transaction, UPDLOCK and HOLDLOCK keep the read rows locked until commit. Without
    /// one, for display, it is a plain read.
    /// </summary>
    private Task<List<Dictionary<string,object?>>> DirectoryRows(SqlTransaction? t,CancellationToken ct)=>
        SqlRowReader.Read(connection,t,$"SELECT {DirectoryFields} FROM dbo.BankaHesaplariCanli {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company ORDER BY Id",timeout,ct,("@company",context.Company));

    /// <summary>Mapped local ERP bank when the integration id is unique, enabled and currency-compatible.</summary>
    private static BankLiveBalanceRow? DirectoryAccount(Dictionary<string,object?> row,IReadOnlyList<BankLiveBalanceRow> accounts)
    {
        // A candidate must carry HesapNo as its integration id, have MappingCopies equal to 1, and
        // match the row's normalized currency.
        var matches=accounts.Where(a=>a.IntegrationId==Text(row,"HesapNo")&&a.MappingCopies==1&&BankLiveDirectoryRules.Currency(a.Currency)==BankLiveDirectoryRules.Currency(Text(row,"ParaBirimi"))).ToArray();
        // Zero or several candidates, or a blank integration id, leave the row unmapped.
        return matches.Length==1&&!string.IsNullOrWhiteSpace(matches[0].IntegrationId)?matches[0]:null;
    }

    /// <summary>Version of the directory rows keyed by Id.</summary>
    internal static string DirectoryVersion(IEnumerable<Dictionary<string,object?>> rows)=>
        CashCardStore.Version(rows.ToDictionary(r=>Text(r,"Id"),r=>CashCardStore.Version(r)));

    /// <summary>Refresh affects every row mapped to each fetched account id, so merged rows must not be posted against an old mapping set.</summary>
    private static string DirectoryToken(IEnumerable<Dictionary<string,object?>> rows,IReadOnlyList<BankLiveBalanceRow> accounts)=>
        CashCardStore.Version(new Dictionary<string,object?>{["rows"]=DirectoryVersion(rows),["accounts"]=CashCardStore.Version(accounts.OrderBy(a=>a.Id).ToDictionary(a=>a.Id.ToString(),a=>a.Version))});

    /// <summary>Live account directory with ERP mapping; exchange rates of the last 10 days are used for conversion.</summary>
    internal async Task<(List<Dictionary<string,object?>> Rows,string Version)> Directory(CancellationToken ct)
    {
        // No transaction is passed here, so these reads take no locks.
        var rows = await DirectoryRows(null,ct);
        var accounts=await Accounts(null,ct);
        var currencies=await SqlRowReader.Read(connection,null,"SELECT DovizTuru,[MerkezBankasıKodu] Code,KurDovizTuru FROM dbo.Dovizturleri",timeout,ct);
        // Maps each normalized central-bank code to its DovizTuru id, keeping the first row when
        // codes repeat.
        var codes=currencies.GroupBy(r=>BankLiveDirectoryRules.Currency(Text(r,"Code"))).ToDictionary(g=>g.Key,g=>Convert.ToInt32(g.First()["DovizTuru"]));
        // Loads quotes from the last ten days, newest first, with null buy or sell rates read as
        // 0.
        var quotes=(await SqlRowReader.Read(connection,null,"SELECT DovizTuru,Tarih,AlisKuru,SatisKuru FROM dbo.DovizKurlari WHERE SirketKodu=@company AND Tarih>=@start ORDER BY Tarih DESC,ID",timeout,ct,("@company",context.Company),("@start",DateTime.Today.AddDays(-10)))).Select(r=>new BankRateQuote(Convert.ToInt32(r["DovizTuru"]),Convert.ToDateTime(r["Tarih"]),Convert.ToDecimal(r["AlisKuru"]??0),Convert.ToDecimal(r["SatisKuru"]??0))).ToArray();
        var output=new List<Dictionary<string,object?>>();
        foreach(var row in rows)
        {
            var local=DirectoryAccount(row,accounts);
            // Restricted users see only rows mapped to a unique local account.
            if(!context.Access.Unrestricted&&local==null)continue;
            var currency=BankLiveDirectoryRules.CurrencyId(Text(row,"ParaBirimi"),codes);
            // The rate depends on the currency id, today's date, whether that currency's
            // KurDovizTuru is 1, and the loaded quotes.
            var rate=BankLiveDirectoryRules.BuyingRate(DateTime.Today,currency,currencies.Any(r=>Convert.ToInt32(r["DovizTuru"])==currency&&Convert.ToInt32(r["KurDovizTuru"]??0)==1),quotes);
            // new(row) copies the stored row before the extra keys are added. BakiyeTRY is Bakiye
            // times rate, so a balance of 100 at a rate of 32.5 gives 3250, and a null balance
            // gives 0.
            output.Add(new(row){["BakiyeTRY"]=Convert.ToDecimal(row["Bakiye"]??0)*rate,["WebAccountId"]=local?.Id,["WebAccountCode"]=local?.Code,["WebAccountName"]=local?.Name,["WebAccountVersion"]=local?.Version,["WebMappingState"]=local==null?"ERP hesabı eşleştirilmemiş veya eşleştirme tekil değil":"Eşleştirildi"});
        }
        // The token covers all rows and accounts, including those hidden from a restricted user,
        // so any concurrent change invalidates it.
        return (output,DirectoryToken(rows,accounts));
    }

    /// <summary>Merges the live account list with server-side field validation and refreshes balances of the mapped local accounts.</summary>
    internal async Task<int> RefreshDirectory(BankLiveDirectoryCommand input,IReadOnlyList<BankLiveAccount> remote,string provider,DateTime queried,CancellationToken ct)
    {
        if(input.Scope!=$"{context.UserId}:{context.Company}:{context.CompanyId}")throw new CardRuleException("Şirket veya kullanıcı oturumu değişti.",409);
        // Only the "erp-service" provider is accepted here. Other providers refresh balances
        // through Refresh.
        if(provider!="erp-service")throw new CardRuleException("Canlı hesap rehberi ERP lisans servisi / Obifin bağlantısını kullanır. Vomsis bakiye sorgusu Banka Hesapları ekranındadır.",409);
        // Up to 10000 rows are allowed, and a blank or repeated account number rejects the whole
        // list before any write.
        if(remote.Count>10000||remote.Any(r=>string.IsNullOrWhiteSpace(r.Number))||remote.GroupBy(r=>r.Number).Any(g=>g.Count()>1))throw new CardRuleException("Canlı hesap listesinde eksik veya mükerrer hesap numarası var; kayıtlar korunmuştur.",409);
        using var t=connection.BeginTransaction(IsolationLevel.Serializable);
        // The token is recomputed under locks and must equal the one Directory returned. Matches
        // cover every local account.
        var stored=await DirectoryRows(t,ct);var accounts=await Accounts(t,ct);if(DirectoryToken(stored,accounts)!=input.Version)throw new CardRuleException("Canlı hesap listesi veya ERP eşleştirmesi değişti. Yenileyip tekrar deneyin.",409);var matches=Match(accounts,remote,provider);var schema= await SqlRecordSchema.Read(connection,t,"BankaHesaplariCanli",timeout,ct);int count=0;var refreshedAccounts=new HashSet<int>();
        foreach(var r in remote)
        {
            // A remote account matches a local one by integration id, and the bank id must also
            // agree.
            var matched=matches.Where(m=>m.Account.IntegrationId==r.Id && (provider=="vomsis" || m.Account.BankId==r.BankId)).ToArray();
            // Unrestricted users write even unmatched rows, while others skip rows without exactly
            // one singly mapped account.
            if(!context.Access.Unrestricted && (matched.Length!=1 || matched[0].Account.MappingCopies!=1))continue;
            // Stored rows are found by account number: one existing row means update, none means
            // insert.
            var old=stored.Where(s=>Text(s,"HesapNo")==r.Number).ToArray();
            if(old.Length>1)throw new CardRuleException("Kayıtlı canlı hesaplarda mükerrer hesap numarası var.",409);
            // A bank date older than the stored one aborts every write in this call.
            if(old.Length==1&&old[0]["GuncellemeTarihi"] is DateTime storedDate&&r.BankDate!=null&&r.BankDate.Value<storedDate)throw new CardRuleException("Bankanın veri tarihi kayıtlı tarihten eski; kayıtlar korunmuştur.",409);
            var data=new Dictionary<string,object?>{["SirketKodu"]=context.Company,["BankaAdi"]=r.BankName,["SubeNo"]=r.Branch,["HesapNo"]=r.Number,["IBAN"]=r.Iban,["ParaBirimi"]=r.Currency,["Bakiye"]=r.Balance,["KullanilabilirBakiye"]=r.Available,["GuncellemeTarihi"]=r.BankDate};
            SqlRecordSchema.Validate(schema,data,old.Length==0);
            // An id of 0 inserts a new row, and the returned id is used for the log entry.
            var id=await SqlRecordWriter.Write(connection,t,"BankaHesaplariCanli","Id",old.Length==0?0:Convert.ToInt32(old[0]["Id"]),data,timeout,ct);
            await ErpBusinessLog.Write(connection,t,timeout,context.Company,context.UserId,context.UserName,BusinessLogType.BankAccount,BusinessLogOperation.DirectoryRefresh,id,"Canlı banka hesap listesi yenileme",old.Length==0,ct);
            // Every matched local account is recorded so its balance is refreshed below.
            count++;foreach(var m in matched)refreshedAccounts.Add(m.Account.Id);
        }
        // Throwing here rolls back, and the message tells an empty remote list apart from one with
        // no authorized match.
        if(count==0)throw new CardRuleException(remote.Count==0?"Merkez banka servisi bu şirket için hesap döndürmedi. Merkez müşteri ve şirket vergi numarası eşlemesini kontrol edin. Kayıtlı hesap listesi korundu. (BANK_DIRECTORY_EMPTY)":"Güncellenebilecek yetkili hesap eşleşmesi bulunamadı. Banka ve hesap entegrasyon eşlemesini kontrol edin. Kayıtlı hesap listesi korundu. (BANK_DIRECTORY_UNMATCHED)",409);
        // Matches without a balance are skipped here, whereas Refresh rejects them.
        await WriteBalances(t,matches.Where(m=>m.Balance.HasValue&&refreshedAccounts.Contains(m.Account.Id)).ToArray(),queried,ct);
        // Returns the number of directory rows written, not the number of balances.
        await t.CommitAsync(ct);return count;
    }
}
