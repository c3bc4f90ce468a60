/*
 * Runs work over many vouchers of the current company: deleting them or marking them checked, an
 * account's year month by month, and copying vouchers into another company the user may use. Batch
 * and Transfer share a two-step protocol. The preview reads each voucher's header and lines
 * through Graph in ascending id order inside a serializable transaction, hashes them into a
 * version, and commits without writing. The run repeats the same reads and writes only if the
 * client sends back that version. Transfer reads the source and writes the target on separate
 * connections with separate transactions.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Work on several vouchers at once (delete or checked), an account's year by month, and the
/// copy of vouchers into another company of the user. Each runs as preview (false) and as run
/// (true); the run must send the preview's version.
/// </summary>
internal sealed partial class AccountingVoucherService
{
    internal async Task<object> Batch(AccountingVoucherBatch input, bool run, CancellationToken ct)
    {
        // An unknown action throws before any permission or database work.
        bool delete = input.Action switch { "delete" => true, "checked" => false, _ => throw new ArgumentException("Toplu işlem türü geçersiz.") };
        // Between 1 and 1000 ids are allowed, each positive and none repeated.
        if (input.Ids is not { Length: > 0 and <= 1000 } || input.Ids.Any(id => id < 1) || input.Ids.Distinct().Count() != input.Ids.Length) throw new ArgumentException("Fiş seçimi geçersiz.");
        // Deleting needs Cikar and marking checked needs Duzenle on the voucher program.
        var context = await Context(VoucherProgram, delete ? "Cikar" : "Duzenle", ct);
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti; listeyi yenileyin.", 409);
        using var connection = await Company(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var graphs = new List<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines)>();
        // Ids are read in ascending order, so the version does not depend on the order of the
        // selection.
        foreach (var id in input.Ids.Order()) graphs.Add(await Graph(connection, tx, context, id, ct));
        // The version covers the scope, the action and the full header and lines of every voucher,
        // so any change between preview and run changes it.
        var version = AccountingVoucherStore.Version(new { context.Scope, input.Action, graphs });
        // Source vouchers are deleted through their documents, so a delete leaves them out.
        var refused = delete ? graphs.Where(g => !AccountingVoucherRules.Types.ContainsKey(Convert.ToInt32(g.Header["Turu"]))).Select(g => g.Header["Id"]).ToList() : [];
        // The preview writes nothing and reports the voucher count and the refused ids. Marking
        // checked refuses none.
        if (!run) { await tx.CommitAsync(ct); return new { version, count = graphs.Count, refused }; }
        // A stale version is refused before the refused list is looked at.
        if (input.Version != version) throw new CardRuleException("Seçili fişler değişti. Önizlemeyi yenileyin.", 409);
        if (refused.Count > 0) throw new CardRuleException("Seçimde kaynak belgesinden silinecek fiş var; işlem yapılmadı.", 409);
        foreach (var (header, _) in graphs)
        {
            var id = Convert.ToInt32(header["Id"]);
            if (delete)
            {
                // Each voucher's date is checked against module locks for this company. One locked
                // date aborts the whole batch, and the uncommitted transaction is rolled back when
                // it is disposed.
                if ((await SqlRowReader.Read(connection, tx, "SELECT TOP(1) Id FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date", settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@module", Module), ("@date", header["Tarih"]))).Count > 0)
                    throw new CardRuleException("İlgili tarih muhasebe modülü için kilitli; işlem yapılmadı.", 409);
                // Lines are deleted before their header, both limited to the current company.
                await SqlRowReader.Read(connection, tx, "DELETE dbo.MuhasebeFisDetaylari WHERE FisId=@id AND SirketKodu=@company;DELETE dbo.MuhasebeFisleri WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company));
            }
            else await SqlRowReader.Read(connection, tx, "UPDATE dbo.MuhasebeFisleri SET KontrolEdildi=1 WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company));
            // One log entry is written per voucher, inside the same transaction.
            await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, Module, 1, id, delete ? "Muhasebe fişi toplu silindi" : "Muhasebe fişi toplu kontrol edildi", false, ct, delete);
        }
        await tx.CommitAsync(ct);
        return new { ok = true, count = graphs.Count };
    }

    /// <summary>
    /// One account (with its sub accounts) month by month over a year (default this year); a
    /// currency code narrows it to lines of that currency and adds their foreign amounts.
    /// </summary>
    internal async Task<object> AccountRead(string code, int? year, string? currency, CancellationToken ct)
    {
        // With no year given, the current year is used.
        var y = year ?? DateTime.Today.Year;
        // Year bounds match SQL Server's datetime range. Code and currency lengths are capped at
        // 100 and 10.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 100 || y is < 1753 or > 9998 || currency?.Length > 10) throw new ArgumentException("Hesap, yıl veya döviz geçersiz.");
        var context = await Context(VoucherProgram, "Oku", ct);
        using var connection = await Company(ct);
        // The exact code must exist in this company's chart. A missing code is an
        // ArgumentException, not an empty result.
        var account = (await SqlRowReader.Read(connection, null, "SELECT Id,Kod,Adi FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND Kod=@code", settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@code", code.Trim()))).SingleOrDefault()
            ?? throw new ArgumentException("Hesap bulunamadı.");
        // Lines of the code and of its sub accounts (code plus ".") are summed per month and
        // department. A given currency keeps only lines whose currency row has that central bank
        // code. Hidden lines count only for users allowed to see them.
        var rows = await SqlRowReader.Read(connection, null, "SELECT MONTH(d.Tarih) Ay,d.BolumKodu,SUM(d.Borc) Borc,SUM(d.Alacak) Alacak,SUM(d.DovizTutar) DovizTutar FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu LEFT JOIN dbo.Dovizturleri c ON c.DovizTuru=d.DovizTuru " +
            "WHERE d.SirketKodu=@company AND (p.Kod=@code OR p.Kod LIKE @code+N'.%') AND YEAR(d.Tarih)=@year AND (@currency=N'' OR c.[MerkezBankasıKodu]=@currency) AND (@hidden=1 OR ISNULL(d.GizliBelge,0)=0) GROUP BY MONTH(d.Tarih),d.BolumKodu",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@code", code.Trim()), ("@year", y), ("@currency", currency ?? ""), ("@hidden", context.CanHidden));
        // Grouping by department lets an invisible department refuse the whole read instead of
        // leaving its amounts out.
        if (rows.Any(r => !context.Department(r["BolumKodu"]))) throw new ErpAccessDeniedException();
        decimal balance = 0;
        // All twelve months are returned, empty ones with zeros, and the balance carries over
        // between them. For example, January with debit 100 and credit 40 gives 60, and February
        // with credit 20 gives 40.
        var months = Enumerable.Range(1, 12).Select(month =>
        {
            var of = rows.Where(r => Convert.ToInt32(r["Ay"]) == month).ToList();
            decimal debit = of.Sum(r => Convert.ToDecimal(r["Borc"] ?? 0m)), credit = of.Sum(r => Convert.ToDecimal(r["Alacak"] ?? 0m));
            balance += debit - credit;
            // foreign is null only when no currency was passed.
            return AccountingVoucherStore.Exact(new() { ["month"] = month, ["debit"] = debit, ["credit"] = credit, ["balance"] = balance, ["foreign"] = currency is null ? null : of.Sum(r => Convert.ToDecimal(r["DovizTutar"] ?? 0m)) });
        }).ToList();
        return new { account = new { id = account["Id"], code = account["Kod"], name = account["Adi"] }, year = y, currency, months };
    }

    /// <summary>The other companies the user may use, as transfer targets.</summary>
    internal async Task<object> Targets(CancellationToken ct)
    {
        var context = await Context(VoucherProgram, "Oku", ct);
        // The current company is never offered as a target.
        return new { rows = (await menu.YetkiliSirketlerAsync(ct)).Where(c => c.Id != context.Bank.CompanyId).Select(c => new { c.Id, c.Code, c.Name, c.Year }) };
    }

    /// <summary>
    /// Copies vouchers into the target company as new manual vouchers with the same numbers.
    /// Every account must exist there as a leaf under the same code, and the numbers must be free.
    /// </summary>
    internal async Task<object> Transfer(AccountingVoucherTransfer input, bool run, CancellationToken ct)
    {
        if (input.Ids is not { Length: > 0 and <= 1000 } || input.Ids.Any(id => id < 1) || input.Ids.Distinct().Count() != input.Ids.Length) throw new ArgumentException("Fiş seçimi geçersiz.");
        var context = await Context(VoucherProgram, "Oku", ct);
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti; listeyi yenileyin.", 409);
        // The target must be among the user's authorized companies and differ from the current
        // one, or the call is refused as access denied.
        var target = (await menu.YetkiliSirketlerAsync(ct)).SingleOrDefault(c => c.Id == input.TargetCompanyId && c.Id != context.Bank.CompanyId) ?? throw new ErpAccessDeniedException();
        if (!await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, VoucherProgram)) throw new ErpAccessDeniedException();
        using var source = await Company(ct);
        var graphs = new List<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines)>();
        // The source is read and committed before the target connection opens, so no transaction
        // spans both databases.
        await using (var read = (SqlTransaction)await source.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct))
        {
            foreach (var id in input.Ids.Order()) graphs.Add(await Graph(source, read, context, id, ct));
            await read.CommitAsync(ct);
        }
        // The target's connection string and its company code are resolved from the target
        // company's id.
        var (connectionString, code) = await new SqlCompanyCatalog(settings).ResolveAsync(target.Id, ct);
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Distinct account codes across all lines of all selected vouchers.
        var codes = graphs.SelectMany(g => g.Lines).Select(l => Convert.ToString(l["HesapKodu"]) ?? "").Distinct().ToArray();
        // HOLDLOCK keeps the found accounts in place until commit. A code that exists in the
        // target but is not a leaf counts as missing.
        var accounts = (await SqlRowReader.Read(connection, tx, SqlXmlList.Materialize("@codes") + $"SELECT r.Id,r.Kod FROM dbo.MuhasebeHesapPlani r WITH(HOLDLOCK) WHERE r.SirketKodu=@company AND r.Kod IN(SELECT value FROM {SqlXmlList.Rows("@codes")}) AND " + SqlCardCodeLookup.AccountingLeaf("r"),
            settings.CommandTimeoutSeconds, ct, ("@company", code), ("@codes", SqlXmlList.Serialize(codes)))).ToDictionary(r => Convert.ToString(r["Kod"])!, r => Convert.ToInt32(r["Id"]));
        var missing = codes.Where(c => !accounts.ContainsKey(c)).ToList();
        var taken = new List<object?>();
        // Each voucher's type and number is checked in the target under UPDLOCK,HOLDLOCK, so
        // numbers found free stay free until commit.
        foreach (var (header, _) in graphs)
            if ((await SqlRowReader.Read(connection, tx, "SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no", settings.CommandTimeoutSeconds, ct, ("@company", code), ("@type", header["Turu"]), ("@no", header["No"]))).Count > 0) taken.Add(header["No"]);
        // The version also covers the target id and the missing and taken lists, so a change on
        // either side between preview and run changes it.
        var version = AccountingVoucherStore.Version(new { context.Scope, target.Id, graphs, missing, taken });
        if (!run) { await tx.CommitAsync(ct); return new { version, count = graphs.Count, missingAccounts = missing, takenNumbers = taken, target = new { target.Id, target.Code, target.Name } }; }
        if (input.Version != version) throw new CardRuleException("Seçili fişler veya hedef şirket değişti. Önizlemeyi yenileyin.", 409);
        // Any missing account or taken number stops the run, so the transfer is all or nothing.
        if (missing.Count > 0 || taken.Count > 0) throw new CardRuleException("Hedef şirkette eksik hesap veya kullanılmış fiş numarası var; aktarım yapılmadı.", 409);
        var ids = new List<int>();
        foreach (var (header, lines) in graphs)
        {
            // The header keeps type, date, number, department, description and hidden flag; insert
            // time is now, and the user is marked with " · Web App".
            var values = new Dictionary<string, object?> { ["SirketKodu"] = code, ["Turu"] = header["Turu"], ["Tarih"] = header["Tarih"], ["No"] = header["No"], ["BolumKodu"] = header["BolumKodu"], ["Aciklama"] = header["Aciklama"],
                ["GizliBelge"] = header["GizliBelge"], ["EklemeZamani"] = DateTime.Now, ["EkleyenKullaniciAdiSoyadi"] = context.UserName + " · Web App" };
            // Write is called with id 0, and the id it returns becomes FisId for the copied lines.
            var id = await Write(connection, tx, "MuhasebeFisleri", 0, values, ct);
            // Each line's account code is mapped to the target's account id. Missing codes were
            // already refused, so the lookup finds every code.
            foreach (var l in lines)
                await Write(connection, tx, "MuhasebeFisDetaylari", 0, new() { ["SirketKodu"] = code, ["FisId"] = id, ["HesapId"] = accounts[Convert.ToString(l["HesapKodu"])!], ["Tarih"] = l["Tarih"], ["Turu"] = l["Turu"], ["Borc"] = l["Borc"], ["Alacak"] = l["Alacak"],
                    ["Tutar"] = l["Tutar"], ["Aciklama"] = l["Aciklama"], ["BelgeNo"] = l["BelgeNo"], ["BolumKodu"] = l["BolumKodu"], ["GizliBelge"] = l["GizliBelge"], ["DovizTuru"] = l["DovizTuru"], ["DovizKuru"] = l["DovizKuru"], ["DovizTutar"] = l["DovizTutar"] }, ct);
            // The log entry goes into the target company and names the source company and source
            // voucher id.
            await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, code, context.UserId, context.UserName, Module, 1, id, "Muhasebe fişi aktarıldı · " + context.Company + " #" + header["Id"], true, ct);
            ids.Add(id);
        }
        // Nothing in the target is committed until every voucher and its lines are written.
        await tx.CommitAsync(ct);
        return new { ok = true, ids };
    }
}
