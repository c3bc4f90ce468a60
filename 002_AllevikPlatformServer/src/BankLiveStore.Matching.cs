/*
 * Imports pasted Excel bank movements into the live movement table, and previews, links or unlinks
 * a live movement against ERP bank entries for the current company. Each entry point opens a
 * serializable transaction and reloads the live row through LiveRow, which locks the row and
 * checks its account, currency and service identity. Candidate ERP rows then come from Targets,
 * which filters them by the caller's access rules. Preview gives each candidate a version token
 * from MatchVersion, and Match refuses the request unless the same token is rebuilt from the rows
 * as they stand under lock.
 */
using System.Globalization;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class BankLiveStore
{
    /// <summary>
    /// Returns the number of parsed rows written. Any failed check or duplicate throws before
    /// CommitAsync, so the disposed transaction keeps none of the rows.
    /// </summary>
    internal async Task<int> ImportExcel(BankLiveExcelCommand input, CancellationToken ct)
    {
        // The scope must equal the current user, company and company id joined with colons, so a
        // command built under another session fails with 409 instead of writing into the wrong
        // company.
        if (input.Scope != $"{context.UserId}:{context.Company}:{context.CompanyId}") throw new CardRuleException("Şirket veya kullanıcı oturumu değişti.", 409);
        if (input.Rows is null) throw new ArgumentException("Hareketleri yapıştırın.");
        // Parsing happens before the currency check and before the transaction opens.
        var parsed = BankLiveDirectoryRules.ExcelRows(input.Rows);
        if (input.Currency is not ("TL" or "USD" or "EUR" or "GBP")) throw new ArgumentException("Para birimi geçersiz.");
        // Serializable isolation keeps the account, directory and duplicate reads below stable
        // until commit, so the per-row duplicate check cannot race another import.
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var accounts = await Accounts(tx, ct);
        // An account that is absent from Accounts is reported as access denied rather than as not
        // found.
        var account = accounts.SingleOrDefault(a => a.Id == input.AccountId) ?? throw new ErpAccessDeniedException();
        if (account.Version != input.Version) throw new CardRuleException("Banka hesabı değişti. Listeyi yenileyin.", 409);
        // The account must map to exactly one integration copy, have an integration id, and have a
        // bank id that parses as an integer. That integer is stored as BankaDriverId on every
        // imported row.
        if (account.MappingCopies != 1 || string.IsNullOrWhiteSpace(account.IntegrationId) || !int.TryParse(account.BankId, out var bankId)) throw new CardRuleException("Banka hesabının entegrasyon eşleştirmesi eksik veya mükerrer.", 409);
        // Both currency codes pass through BankLiveDirectoryRules.Currency before the comparison,
        // so the pasted code and the account's stored code need only agree after that mapping.
        if (BankLiveDirectoryRules.Currency(input.Currency) != BankLiveDirectoryRules.Currency(account.Currency)) throw new CardRuleException("Hareket döviz türü banka hesabıyla uyuşmuyor.", 409);
        var refreshedRows = await DirectoryRows(tx, ct);
        // Import needs a directory row updated within the last seven days by local date.
        // Unrestricted users may rely on any such row; all others need one that DirectoryAccount
        // ties to this account.
        if (!refreshedRows.Any(r => r["GuncellemeTarihi"] is DateTime updatedAt && updatedAt >= DateTime.Today.AddDays(-7) && (context.Access.Unrestricted || DirectoryAccount(r, [account]) is not null))) throw new CardRuleException("Bu özelliği kullanabilmeniz için aktif canlı banka entegrasyonunuz bulunmalıdır.", 409);
        var schema = await SqlRecordSchema.Read(connection, tx, "BankaHareketCanliTempOb", timeout, ct);
        // The bank is looked up by company and integration bank id. When no row matches, bank is
        // null and its Adi value reads as null.
        var bank = (await SqlRowReader.Read(connection, tx, "SELECT Adi FROM dbo.Bankalar WHERE SirketKodu=@company AND EntegrasyonId=@bank", timeout, ct, ("@company", context.Company), ("@bank", account.BankId))).FirstOrDefault();
        foreach (var r in parsed)
        {
            // Lock the full live-row identity so two operators cannot import the same bank movement concurrently.
            var duplicate = await SqlRowReader.Read(connection, tx, "SELECT Id FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BankaHesapErpId=@account AND IslemNo=@number AND IslemZamaniDT=@date AND TutarEksiArti=@amount", timeout, ct, ("@company", context.Company), ("@account", account.Id), ("@number", r.Number), ("@date", r.Date), ("@amount", r.Amount));
            // A single existing row with the same company, account, number, timestamp and signed
            // amount aborts the whole paste, including rows already written earlier in this loop.
            if (duplicate.Count > 0) throw new CardRuleException("Excel hareketi zaten kayıtlı; aktarım geri alındı.", 409);
            // The -1 ids and the "Excel Aktarım" receipt number are the markers LiveRow uses to
            // recognise Excel rows. Tutar keeps the absolute amount while TutarEksiArti keeps the
            // sign, date and time are also stored as tr-TR short strings, balances start at 0, and
            // Eslendi starts false.
            var row = new Dictionary<string, object?> { ["IslemZamaniDT"] = r.Date, ["TutarEksiArti"] = r.Amount, ["Tutar"] = Math.Abs(r.Amount), ["SirketKodu"] = context.Company, ["Aciklama"] = r.Description, ["HareketId"] = -1, ["FirmaId"] = -1, ["HesapId"] = -1, ["IslemNo"] = r.Number, ["IslemAciklama"] = r.Description, ["DekontNo"] = "Excel Aktarım", ["IslemSonrasiBakiye"] = 0m, ["IslemTarihi"] = r.Date.ToString("d", CultureInfo.GetCultureInfo("tr-TR")), ["IslemSaati"] = r.Date.ToString("t", CultureInfo.GetCultureInfo("tr-TR")), ["KullanilabilirBakiye"] = 0m, ["ParaBirimi"] = input.Currency, ["Durum"] = "1", ["Bakiye"] = 0m, ["Eslendi"] = false, ["BankaHesapErpId"] = account.Id, ["HesapNo"] = account.IntegrationId, ["BankaAdi"] = account.Name, ["BankaDriverId"] = bankId, ["BankaAdi"] = bank?.GetValueOrDefault("Adi") };
            SqlRecordSchema.Validate(schema, row, true);
            // The new row's id is written to the business log for this user inside the same
            // transaction, so the log entry and the row commit or roll back together.
            var id = await SqlRecordWriter.Write(connection, tx, "BankaHareketCanliTempOb", "Id", 0, row, timeout, ct);
            await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 7, 17, id, "Canlı banka Excel hareket aktarımı", true, ct);
        }
        // Commit happens only after every parsed row has been checked, validated, written and
        // logged.
        await tx.CommitAsync(ct);
        return parsed.Count;
    }

    /// <summary>
    /// Missing keys and null values read as 0. Other values go through Convert, so a non-numeric
    /// string throws FormatException.
    /// </summary>
    private static int I(Dictionary<string, object?> r, string key) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0);
    private static decimal N(Dictionary<string, object?> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0m);

    /// <summary>
    /// Supplies the store's connection and timeout, so callers pass only the transaction, the SQL
    /// and the parameters.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, args);

    /// <summary>
    /// Loads the live row by id and company together with its ERP bank account, and throws 409 for
    /// rows this flow must not touch. When a transaction is given, UPDLOCK and HOLDLOCK keep the
    /// row locked until that transaction ends.
    /// </summary>
    private async Task<(Dictionary<string, object?> Live, BankLiveBalanceRow Account)> LiveRow(int id, SqlTransaction? t, CancellationToken ct)
    {
        // A pending match locks the exact live row and the exact ERP row; any upload or admin change after preview forces a fresh confirm.
        var live = (await Rows(t, "SELECT * FROM dbo.BankaHareketCanliTempOb " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The account comes from Accounts, so a live row whose account is absent from that list is
        // reported as access denied.
        var account = (await Accounts(t, ct)).SingleOrDefault(a => a.Id == I(live, "BankaHesapErpId")) ?? throw new ErpAccessDeniedException();
        // Cancelled rows, and rows flagged or tagged with a GUID as partial transfers, are
        // rejected before any identity check.
        if (live.GetValueOrDefault("IptalEdildi") is true || live.GetValueOrDefault("ParcaliEftHavale") is true || !string.IsNullOrWhiteSpace(Convert.ToString(live.GetValueOrDefault("ParcaliEftGuid")))) throw new CardRuleException("İptal veya parçalı canlı hareket bu akışta işlenemez.", 409);
        // Excel writes its service sentinels; only one non-sentinel service id may be locked against another serialized movement.
        var excelLiveRow = I(live, "HareketId") == -1 && I(live, "FirmaId") == -1 && I(live, "HesapId") == -1 && Convert.ToString(live.GetValueOrDefault("DekontNo")) == "Excel Aktarım";
        // An Excel row passes only when exactly one row shares its company, account, number,
        // timestamp and signed amount; a null IslemNo is compared as an empty string on both
        // sides. Any other row needs a positive HareketId that occurs exactly once on this
        // account.
        if (excelLiveRow) { if (live.GetValueOrDefault("IslemZamaniDT") is not DateTime date || (await Rows(t, "SELECT Id FROM dbo.BankaHareketCanliTempOb " + (t is null ? "" : "WITH(HOLDLOCK)") + " WHERE SirketKodu=@company AND BankaHesapErpId=@account AND ISNULL(IslemNo,'')=@number AND IslemZamaniDT=@date AND TutarEksiArti=@amount", ct, ("@company", context.Company), ("@account", account.Id), ("@number", Convert.ToString(live.GetValueOrDefault("IslemNo")) ?? ""), ("@date", date), ("@amount", N(live, "TutarEksiArti")))).Count != 1) throw new CardRuleException("Excel hareketi eksik veya mükerrer. Önce kayıtları inceleyin.", 409); }
        else if (I(live, "HareketId") <= 0 || (await Rows(t, "SELECT Id FROM dbo.BankaHareketCanliTempOb " + (t is null ? "" : "WITH(HOLDLOCK)") + " WHERE SirketKodu=@company AND BankaHesapErpId=@account AND HareketId=@external", ct, ("@company", context.Company), ("@account", account.Id), ("@external", I(live, "HareketId")))).Count != 1) throw new CardRuleException("Canlı hareketin servis kimliği eksik veya mükerrer. Önce kayıtları inceleyin.", 409);
        // Unlike import, this comparison runs both values through Normalize rather than
        // BankLiveDirectoryRules.Currency.
        if (Normalize(Convert.ToString(live.GetValueOrDefault("ParaBirimi"))) != Normalize(account.Currency)) throw new CardRuleException("Canlı hareketin dövizi banka hesabıyla uyuşmuyor.", 409);
        return (live, account);
    }

    /// <summary>
    /// Decides whether the caller may see an ERP bank row, using the customer columns that Targets
    /// joins in.
    /// </summary>
    private bool TargetAllowed(Dictionary<string, object?> r)
    {
        // A row with no customer (CariId 0), or whose customer join found a positive CariId, goes
        // on to the access checks. A row pointing at a customer the join did not find is refused.
        if (I(r, "CariId") == 0 || I(r, "WebCustomerId") > 0)
        {
            if (context.Access.Unrestricted) return true;
            // A restricted user needs the row's department among their departments, a customer
            // code and customer department that are each empty or allowed, and a customer type
            // that is not hidden.
            return context.Access.Departments.Contains(Convert.ToString(r.GetValueOrDefault("BolumKodu"))) && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("WebCustomerCode"))) || context.Access.Codes.Contains(Convert.ToString(r["WebCustomerCode"]))) && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("WebCustomerDepartment"))) || context.Access.Departments.Contains(Convert.ToString(r["WebCustomerDepartment"]))) && !context.Access.HiddenTypes.Contains(Convert.ToInt16(r.GetValueOrDefault("WebCustomerType") ?? 0));
        }
        return false;
    }

    /// <summary>
    /// Returns the ERP bank entries on the live row's account that the caller may see, locked with
    /// UPDLOCK and HOLDLOCK when a transaction is given. Linked mode fetches only the row named by
    /// EslenenBankaHareketId.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Targets(Dictionary<string, object?> live, SqlTransaction? t, CancellationToken ct, bool linked = false)
    {
        if (live.GetValueOrDefault("IslemZamaniDT") is not DateTime date) throw new CardRuleException("Canlı hareket tarihi eksik.", 409);
        // Normal matching starts only from the exact live movement date; linked reads need only the explicit movement key.
        var rows = await Rows(t, $"SELECT h.*,c.YetkiKodu WebCustomerCode,c.CariId WebCustomerId,c.BolumKodu WebCustomerDepartment,c.Turu WebCustomerType,c.Kodu WebCustomerNumber,c.Adi WebCustomerName FROM dbo.BankaHareketleri h {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")}\r\nLEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu\r\nWHERE h.SirketKodu=@company AND h.BankaId=@account AND {(linked ? "h.ID=@linked" : "h.Tarih>=@start AND h.Tarih<@end")} AND {(linked ? "1=1" : "h.GirisCikisKodu<>0")} AND ISNULL(h.GizliBelge,0)=0\r\nORDER BY h.Tarih,h.ID", ct, ("@company", context.Company), ("@account", I(live, "BankaHesapErpId")), ("@start", date.Date), ("@end", date.Date.AddDays(1)), ("@linked", I(live, "EslenenBankaHareketId")));
        // Access filtering runs after the locked read, so rows the caller may not see are still
        // locked but never returned.
        return rows.Where(TargetAllowed).ToList();
    }

    private static bool CanMatch(Dictionary<string, object?> live, Dictionary<string, object?> target, BankLiveBalanceRow account)
    {
        // For a foreign-currency account (CurrencyId above 1), the entry's DovizTuru must equal
        // that id; otherwise it must be 1 or less. Only then does SameAmount compare the signed
        // live amount with the entry's debit, credit, foreign amount and commission.
        return (account.CurrencyId > 1 ? I(target, "DovizTuru") == account.CurrencyId : I(target, "DovizTuru") <= 1) && BankLiveMatchingRules.SameAmount(N(live, "TutarEksiArti"), N(target, "Borc"), N(target, "Alacak"), N(target, "DovizTutar"), account.CurrencyId > 1, N(target, "Komisyon"));
    }

    /// <summary>
    /// Combines the versions of the live row, the ERP row and the account into one token. Preview
    /// hands it out as SurumNo, and Match compares it with the token rebuilt under lock.
    /// </summary>
    private static string MatchVersion(Dictionary<string, object?> live, Dictionary<string, object?> target, BankLiveBalanceRow account) => CashCardStore.Version(new Dictionary<string, object?> { ["live"] = CashCardStore.Version(live), ["target"] = CashCardStore.Version(target), ["account"] = account.Version });
    /// <summary>
    /// Builds the same kind of combined token from the live row and the account only, with no ERP
    /// row.
    /// </summary>
    internal static string PostingVersion(Dictionary<string, object?> live, BankLiveBalanceRow account) => CashCardStore.Version(new Dictionary<string, object?> { ["live"] = CashCardStore.Version(live), ["account"] = account.Version });

    /// <summary>
    /// Builds the candidate list for one live movement without writing. With manual set, every
    /// visible entry is listed regardless of amount or existing links.
    /// </summary>
    internal async Task<object> MatchPreview(int id, CancellationToken ct, bool manual = false)
    {
        // No matching write occurs, but this serializes the same preview/confirm serial using shared SQL locks.
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var (live, account) = await LiveRow(id, tx, ct);
        // A live row already marked Eslendi reads only its linked ERP entry; an unmatched row
        // reads its date window.
        var targets = await Targets(live, tx, ct, live.GetValueOrDefault("Eslendi") is true);
        // Collects the ERP ids already claimed by any matched live row in the company; HOLDLOCK
        // keeps this set stable until commit.
        var taken = (await Rows(tx, "SELECT EslenenBankaHareketId FROM dbo.BankaHareketCanliTempOb WITH(HOLDLOCK) WHERE SirketKodu=@company AND Eslendi=1 AND EslenenBankaHareketId>0", ct, ("@company", context.Company))).Select(r => I(r, "EslenenBankaHareketId")).ToHashSet();
        var targetId = I(live, "EslenenBankaHareketId");
        var matched = live.GetValueOrDefault("Eslendi") is true;
        // Without manual, a matched row offers only its linked entry, and only if that entry
        // points back to this live id. An unmatched row offers entries that pass CanMatch, have no
        // CanliHareketId and are not taken. AnaTutarEsit example: live Tutar 0 with TutarEksiArti
        // -1250.004 gives 1250.00, and an entry with Borc 0 and Alacak 1250 gives 1250.00, so the
        // flag is true.
        var options = targets.Where(r => manual || (matched ? I(r, "ID") == targetId && I(r, "CanliHareketId") == id : CanMatch(live, r, account) && I(r, "CanliHareketId") == 0 && !taken.Contains(I(r, "ID")))).Select(r => new { ID = I(r, "ID"), Tarih = r.GetValueOrDefault("Tarih"), No = r.GetValueOrDefault("No"), Turu = I(r, "Turu"), HareketModul = I(r, "HareketModul"), HareketBelgeId = I(r, "HareketBelgeId"), KasaId = I(r, "KasaId"), Aciklama = r.GetValueOrDefault("Aciklama"), Borc = N(r, "Borc"), Alacak = N(r, "Alacak"), Tutar = N(r, "Tutar"), DovizTutar = N(r, "DovizTutar"), CariKodu = r.GetValueOrDefault("WebCustomerNumber"), CariAdi = r.GetValueOrDefault("WebCustomerName"), CanliBaska = I(r, "CanliHareketId") > 0 || taken.Contains(I(r, "ID")), AnaTutarEsit = decimal.Round(Math.Abs(N(live, "Tutar") != 0 ? N(live, "Tutar") : N(live, "TutarEksiArti")), 2) == decimal.Round(Math.Abs(N(r, "Borc") > 0 ? N(r, "Borc") : N(r, "Alacak") > 0 ? N(r, "Alacak") : N(r, "Tutar")), 2), SurumNo = MatchVersion(live, r, account) }).ToArray();
        // LockScope uses the same user:company:companyId format that Match and ImportExcel check,
        // and LiveSurumNo is the live row's own version.
        var result = new { LiveId = id, LockScope = $"{context.UserId}:{context.Company}:{context.CompanyId}", Eslendi = matched, LiveSurumNo = CashCardStore.Version(live), EslenenBankaHareketId = targetId, HesapKodu = account.Code, HareketTarihi = live.GetValueOrDefault("IslemZamaniDT"), TutarEksiArti = N(live, "TutarEksiArti"), Aciklama = live.GetValueOrDefault("Aciklama"), Secenekler = options };
        // Committing ends the transaction and releases the shared locks taken by the reads.
        await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Links the live movement to an ERP entry, or removes the link when undo is true, after
    /// rechecking the preview token under lock.
    /// </summary>
    internal async Task Match(BankLiveMatchCommand input, bool undo, CancellationToken ct, Action verifySource, bool manual = false)
    {
        if (input.Scope != $"{context.UserId}:{context.Company}:{context.CompanyId}") throw new CardRuleException("Şirket veya kullanıcı oturumu değişti.", 409);
        using var tx = connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var (live, account) = await LiveRow(input.Id, tx, ct);
        // Undo reads only the linked entry, while a new link reads the live row's date window.
        // Either way, the chosen entry must still be in that set and visible to the caller.
        var target = (await Targets(live, tx, ct, undo)).SingleOrDefault(r => I(r, "ID") == input.TargetId) ?? throw new ErpAccessDeniedException();
        // Any change to the live row, the entry or the account since preview makes this fail with
        // 409.
        if (MatchVersion(live, target, account) != input.Version) throw new CardRuleException("Canlı hareket veya ERP kaydı değişti. Önizlemeyi yenileyin.", 409);
        if (undo)
        {
            // Undo requires the link in both directions: the live row is marked Eslendi and points
            // at the target, and the target points back at the live id.
            if (live.GetValueOrDefault("Eslendi") is not true || I(live, "EslenenBankaHareketId") != input.TargetId || I(target, "CanliHareketId") != input.Id) throw new CardRuleException("Karşılıklı eşleştirme ilişkisi doğrulanamadı.", 409);
            await WriteLink(tx, live, target, true, ct);
        }
        else await Link(tx, live, target, account, ct, manual);
        // verifySource runs inside the transaction after the write. If it throws, CommitAsync is
        // skipped and disposing the transaction rolls back the link change.
        verifySource();
        await tx.CommitAsync(ct);
    }
}
