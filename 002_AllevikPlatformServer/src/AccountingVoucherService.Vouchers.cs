/*
 * Serves the manual accounting voucher screen: listing, catalogs, account lookups and balances,
 * number templates, totals, saving, deleting, the checked mark and change history. Each method
 * first builds the user's context through Context with the permission its action needs, then opens
 * a company connection through Company and runs parameterized SQL through SqlRowReader. Save and
 * Command run inside one serializable transaction. They reload the voucher under update locks
 * through Graph, compare the client's version with a fresh hash, check period locks and other
 * rules, write, log through ErpBusinessLog, run an optional beforeCommit callback, and then
 * commit. Amounts leave as invariant-culture strings.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The voucher screen's jobs: list, catalog, account guide and balance, numbers, totals, save,
/// delete, checked mark and change history. Only the manual voucher types (90-94) are written
/// here; vouchers other modules posted are changed through their documents.
/// </summary>
internal sealed partial class AccountingVoucherService
{
    /// <summary>Accounting voucher logs and numbers use module 11, the accounting reports' module.</summary>
    const int Module = 11;

    /// <summary>
    /// Returns an already opened company connection, and the caller disposes it, as each caller
    /// here does with using.
    /// </summary>
    async Task<SqlConnection> Company(CancellationToken ct)
    {
        var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return connection;
    }

    /// <summary>Headers with their line totals; a missing range is the current year. At most 10,000 vouchers.</summary>
    internal async Task<object> List(CancellationToken ct, DateTime? from, DateTime? until)
    {
        // Only the read right is needed, and Context also rejects demo mode before any SQL runs.
        var context = await Context(VoucherProgram, "Oku", ct);
        // With no from date the range starts on January 1 of the current year.
        var start = (from ?? new DateTime(DateTime.Today.Year, 1, 1)).Date;
        // The end is exclusive: the day after until, or the next January 1 when until is missing,
        // so the whole last day is included.
        var end = (until ?? new DateTime(DateTime.Today.Year, 12, 31)).Date.AddDays(1);
        // 1753 is the earliest year SQL Server's datetime holds, and the range must be non-empty.
        if (start.Year < 1753 || end <= start || end.Year > 9998) throw new ArgumentException("Tarih aralığı geçersiz.");
        using var connection = await Company(ct);
        // One row more than the cap is read so the next line can tell exactly 10,000 vouchers from
        // more; each voucher's debit and credit totals come from correlated SUMs over its lines.
        var rows = await SqlRowReader.Read(connection, null, "SELECT TOP(10001) f.*,(SELECT SUM(d.Borc) FROM dbo.MuhasebeFisDetaylari d WHERE d.FisId=f.Id) ToplamBorc,(SELECT SUM(d.Alacak) FROM dbo.MuhasebeFisDetaylari d WHERE d.FisId=f.Id) ToplamAlacak FROM dbo.MuhasebeFisleri f WHERE f.SirketKodu=@company AND f.Tarih>=@from AND f.Tarih<@until ORDER BY f.Tarih,f.Id",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@from", start), ("@until", end));
        // The cap is checked before visibility filtering, so vouchers the user can't see still
        // count toward the 10,000.
        if (rows.Count > 10000) throw new CardRuleException("Tarih aralığında 10.000'den fazla fiş var; aralığı daraltın.", 409);
        var user = menu.AktifKullanici;
        // until is turned back into the inclusive last day, and the three access flags come from
        // separate permission calls.
        return new { rows = rows.Where(context.Visible).Select(AccountingVoucherStore.Exact).ToList(), from = start, until = end.AddDays(-1), types = AccountingVoucherRules.Types,
            access = new { add = await identities.CustomerPermission(user, "Ekle", ct, VoucherProgram), update = await identities.CustomerPermission(user, "Duzenle", ct, VoucherProgram), delete = await identities.CustomerPermission(user, "Cikar", ct, VoucherProgram) } };
    }

    /// <summary>Types, the user's departments, currencies and active projects for the editor.</summary>
    internal async Task<object> Catalog(CancellationToken ct)
    {
        // Departments are filtered by context.Department, so the editor offers only departments
        // the user may post to.
        var context = await Context(VoucherProgram, "Oku", ct);
        using var connection = await Company(ct);
        var departments = await SqlRowReader.Read(connection, null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        var currencies = await SqlRowReader.Read(connection, null, "SELECT DovizTuru id,[MerkezBankasıKodu] code FROM dbo.Dovizturleri ORDER BY DovizTuru", settings.CommandTimeoutSeconds, ct);
        // Only projects with Durumu 0 are listed. Currencies above are read without a company
        // filter.
        var projects = await SqlRowReader.Read(connection, null, "SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu,Id", settings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        // Scope goes to the editor, and Save later demands it back unchanged.
        return new { types = AccountingVoucherRules.Types, departments = departments.Where(d => context.Department(d["code"])).ToList(), currencies, projects, canHidden = context.CanHidden, context.Scope };
    }

    /// <summary>Leaf accounts matching the search by code or name (exact: the code itself); at most 101.</summary>
    internal async Task<object> Accounts(string search, CancellationToken ct, bool exact = false)
    {
        // The length cap is checked before the context or a connection is built.
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var context = await Context(VoucherProgram, "Oku", ct);
        using var connection = await Company(ct);
        // The leaf filter from SqlCardCodeLookup is spliced into the SQL, while the search stays a
        // parameter. In exact mode the code must match, otherwise an empty search lists all leaves
        // and any other text matches a substring of code or name.
        var rows = await SqlRowReader.Read(connection, null, "SELECT TOP(101) r.Id id,r.Kod code,r.Adi name FROM dbo.MuhasebeHesapPlani r WHERE r.SirketKodu=@company AND " + SqlCardCodeLookup.AccountingLeaf("r") +
            (exact ? " AND r.Kod=@search" : " AND (@search=N'' OR CHARINDEX(@search,r.Kod)>0 OR CHARINDEX(@search,r.Adi)>0)") + " ORDER BY r.Kod,r.Id", settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@search", search));
        return new { rows };
    }

    /// <summary>
    /// An account's debit, credit and balance over all its lines the user may see (and its sub
    /// accounts, by code). hidden true counts hidden lines too and needs the hidden right.
    /// </summary>
    internal async Task<object> Balance(string code, bool? hidden, CancellationToken ct)
    {
        // The code must be non-blank and at most 100 characters, and it is trimmed before use.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 100) throw new ArgumentException("Hesap kodu geçersiz.");
        var context = await Context(VoucherProgram, "Oku", ct);
        // Asking for hidden lines without the hidden right fails at once instead of quietly
        // leaving them out.
        if (hidden == true && !context.CanHidden) throw new ErpAccessDeniedException();
        using var connection = await Company(ct);
        // Sub accounts are matched by a dot after the code, so 120 takes 120 and 120.01 but not
        // 1200. Grouping by department and hidden flag lets the next check see each department.
        var rows = await SqlRowReader.Read(connection, null, "SELECT d.BolumKodu,d.GizliBelge,SUM(d.Borc) Borc,SUM(d.Alacak) Alacak FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND (p.Kod=@code OR p.Kod LIKE @code+N'.%') AND (@hidden=1 OR ISNULL(d.GizliBelge,0)=0) GROUP BY d.BolumKodu,d.GizliBelge",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@code", code.Trim()), ("@hidden", hidden == true));
        // A balance must not hide amounts of departments the user can't see.
        if (rows.Any(r => !context.Department(r["BolumKodu"]))) throw new ErpAccessDeniedException();
        // A null sum counts as zero. Example: debit 1500 and credit 400 give balance 1100, and no
        // rows give all zeros.
        decimal debit = rows.Sum(r => Convert.ToDecimal(r["Borc"] ?? 0m)), credit = rows.Sum(r => Convert.ToDecimal(r["Alacak"] ?? 0m));
        return AccountingVoucherStore.Exact(new() { ["code"] = code.Trim(), ["debit"] = debit, ["credit"] = credit, ["balance"] = debit - credit });
    }

    /// <summary>The number templates of the department for the voucher type.</summary>
    internal async Task<object> Numbers(string department, int type, CancellationToken ct, int id = 0)
    {
        // The type is checked against the manual types before any permission or database work.
        if (!AccountingVoucherRules.Types.ContainsKey(type)) throw new ArgumentException("Muhasebe fişi türü geçersiz.");
        // Asking for an existing voucher's numbers needs the edit right, and a new voucher needs
        // the add right.
        var context = await Context(VoucherProgram, id > 0 ? "Duzenle" : "Ekle", ct);
        if (!context.Department(department)) throw new ErpAccessDeniedException();
        using var connection = await Company(ct);
        // Templates are keyed by company, user, department, module 11 and voucher type, the same
        // key Save uses to consume a number.
        return new { rows = await ErpNumbering.Read(connection, null, new(context.Company, context.UserId, department, Module, type), ct) };
    }

    /// <summary>
    /// Totals for the editor while lines are typed. Nothing is written, and only the read right is
    /// checked.
    /// </summary>
    internal async Task<object> Calculate(List<AccountingVoucherAmount> input, int? selected, CancellationToken ct)
    {
        await Context(VoucherProgram, "Oku", ct);
        // A null line list is rejected. selected picks one line whose own amounts come back when
        // AccountingVoucherBalance returns it.
        var totals = AccountingVoucherBalance.Calculate(input ?? throw new ArgumentException("Fiş satırları eksik."), selected);
        return new { debit = Exact(totals.Debit), credit = Exact(totals.Credit), difference = Exact(totals.Difference),
            selected = totals.Selected is { } line ? new { debit = Exact(line.Debit), credit = Exact(line.Credit) } : null };
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the server culture, so 1234.5 stays
    /// "1234.5".
    /// </summary>
    static string Exact(decimal value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes the header and replaces its lines in one serializable transaction: the version must
    /// match, the lines balance, each account is a leaf of this company, the date is not locked
    /// and the type and number are free. Answers the voucher id.
    /// </summary>
    internal async Task<object> Save(AccountingVoucherSave input, CancellationToken ct, Func<SqlTransaction, int, CancellationToken, Task>? beforeCommit = null)
    {
        // A new voucher (id 0) needs the add right, and an existing one needs the edit right.
        var context = await Context(VoucherProgram, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        // The Scope the editor got from Open must still match, so a form opened under another user
        // or company can't be saved.
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti; fişi yeniden açın.", 409);
        // Header rules: a manual type, a year SQL Server datetime accepts, 2 to 5000 non-null
        // lines, a department, a known number mode and at most 500 characters of description.
        if (input.Id < 0 || !AccountingVoucherRules.Types.ContainsKey(input.Type) || input.Date.Year < 1753 || input.Date.Year > 9998 || input.Lines is not { Count: >= 2 and <= 5000 } || input.Lines.Any(l => l is null)
            || string.IsNullOrWhiteSpace(input.Department) || input.NumberMode is not ("manual" or "standard" or "dynamic") || input.Description?.Length > 500)
            throw new ArgumentException("Fiş başlığı veya satırları eksik.");
        // (Debit > 0) == (Credit > 0) rejects a line with both sides zero or both set. Since &&
        // binds tighter than ||, a currency id of 1 or less must have rate 1.
        if (input.Lines.Any(l => l.AccountId <= 0 || l.Debit < 0 || l.Credit < 0 || (l.Debit > 0) == (l.Credit > 0) || l.Rate <= 0 || l.CurrencyId <= 1 && l.Rate != 1 || l.ForeignAmount < 0))
            throw new ArgumentException("Her satırda hesap ve yalnız borç veya yalnız alacak girilmelidir.");
        // Save passes null for selected, so only the totals are used.
        var totals = AccountingVoucherBalance.Calculate(input.Lines.Select(l => new AccountingVoucherAmount(l.Debit, l.Credit)).ToList(), null);
        // The voucher must balance exactly: any non-zero difference stops the save before a
        // connection opens.
        if (totals.Difference != 0) throw new ArgumentException("Fiş borç ve alacak toplamları eşit değil.");
        if (!context.Department(input.Department)) throw new ErpAccessDeniedException();
        // The number is required and trimmed in every mode, and a null number counts as empty.
        var number = (input.Number ?? "").Trim();
        if (number.Length is 0 or > 50) throw new ArgumentException("Fiş numarası girin (en fazla 50 karakter).");
        using var connection = await Company(ct);
        // Serializable isolation keeps the rows read by the checks below locked until commit, so
        // the number and lock checks still hold when the write happens.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // A local helper that runs SQL in this transaction and always prepends the @company
        // parameter.
        Task<List<Dictionary<string, object?>>> Rows(string sql, params (string, object?)[] values) => SqlRowReader.Read(connection, tx, sql, settings.CommandTimeoutSeconds, ct, values.Prepend(("@company", context.Company)).ToArray());
        Dictionary<string, object?>? old = null;
        if (input.Id > 0)
        {
            // The stored voucher is reloaded under update locks, and its version must equal the
            // hash Open produced from scope, header and lines.
            var (header, lines) = await Graph(connection, tx, context, input.Id, ct);
            if (input.Version != AccountingVoucherStore.Version(new { context.Scope, header, lines })) throw new CardRuleException("Fiş değişti. Yeniden açın.", 409);
            // Only manual types can be edited here, whatever type the input names.
            if (!AccountingVoucherRules.Types.ContainsKey(Convert.ToInt32(header["Turu"]))) throw new CardRuleException("Bu fiş kaynak belgesinden değiştirilir.", 409);
            old = header;
        }
        else if (input.Version != AccountingVoucherStore.Version(new { })) throw new CardRuleException("Fiş değişti. Yeniden açın.", 409);
        // Passes the requested hidden flag, the stored flag of an existing voucher, whether one
        // exists and the user's hidden right to DocumentVisibilityRules.
        DocumentVisibilityRules.Demand(input.Hidden, old?.GetValueOrDefault("GizliBelge") as bool?, old is not null, context.CanHidden, false);
        // The department must exist in this company. HOLDLOCK keeps that row in place until
        // commit.
        if ((await Rows("SELECT BolumKodu FROM dbo.Bolumler WITH(HOLDLOCK) WHERE BolumKodu=@dept AND SirketKodu=@company", ("@dept", input.Department))).Count != 1) throw new ErpAccessDeniedException();
        // A lock row for module 11 or for -1 whose range covers the date blocks the save.
        if ((await Rows("SELECT TOP(1) Id FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date", ("@module", Module), ("@date", input.Date))).Count > 0)
            throw new CardRuleException("İlgili tarih muhasebe modülü için kilitli.", 409);
        // The type and number must be unused by any other voucher. UPDLOCK and HOLDLOCK range-lock
        // the key so a concurrent save can't take it before commit.
        if ((await Rows("SELECT Id FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@type AND No=@no AND Id<>@id", ("@type", input.Type), ("@no", number), ("@id", input.Id))).Count > 0)
            throw new CardRuleException("Bu tür ve numarada kayıtlı muhasebe fişi var.", 409);
        // Account ids are de-duplicated before counting. Example: lines on accounts 5, 5 and 8
        // give {5, 8}, so two leaf rows must come back.
        var accounts = input.Lines.Select(l => l.AccountId).Distinct().ToArray();
        var leaves = await Rows(SqlXmlList.Materialize("@ids") + $"SELECT r.Id FROM dbo.MuhasebeHesapPlani r WITH(HOLDLOCK) WHERE r.SirketKodu=@company AND r.Id IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@ids")}) AND " + SqlCardCodeLookup.AccountingLeaf("r"), ("@ids", SqlXmlList.Serialize(accounts)));
        // Any missing account, an account of another company or a non-leaf account makes the count
        // fall short.
        if (leaves.Count != accounts.Length) throw new ArgumentException("Muhasebe hesabı bu şirkette bulunamadı veya alt hesap değil.");
        // Only a new voucher consumes a number from the numbering templates, and an edit keeps or
        // changes its number without consuming one.
        if (input.Id == 0) await ErpNumbering.Consume(connection, tx, new(context.Company, context.UserId, input.Department, Module, input.Type), input.NumberMode, input.NumberTemplateId, number, ct);
        var now = DateTime.Now;
        // The actor is the user's name with a " · Web App" suffix, stored in the add or edit
        // stamps.
        var actor = context.UserName + " · Web App";
        var values = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["Turu"] = (short)input.Type, ["Tarih"] = input.Date, ["No"] = number, ["BolumKodu"] = input.Department,
            ["Aciklama"] = input.Description ?? "", ["GizliBelge"] = input.Hidden == true };
        // An insert fills the add stamps and an edit fills the edit stamps, so the add stamps are
        // left as they were.
        if (input.Id == 0) { values["EklemeZamani"] = now; values["EkleyenKullaniciAdiSoyadi"] = actor; } else { values["DuzeltmeZamani"] = now; values["DuzeltenKullaniciAdiSoyadi"] = actor; }
        // Write inserts when the id is 0 and returns the voucher id, new or existing.
        var id = await Write(connection, tx, "MuhasebeFisleri", input.Id, values, ct);
        // All old lines are deleted and rewritten, so line Ids change on every save.
        await Rows("DELETE dbo.MuhasebeFisDetaylari WHERE FisId=@id AND SirketKodu=@company", ("@id", id));
        // Each line copies the header's date, type, department and hidden flag. Tutar is debit
        // plus credit, which is the one non-zero side. For currency id 1 or less, DovizTutar
        // equals that amount.
        foreach (var l in input.Lines)
            await Write(connection, tx, "MuhasebeFisDetaylari", 0, new() { ["SirketKodu"] = context.Company, ["FisId"] = id, ["HesapId"] = l.AccountId, ["Tarih"] = input.Date, ["Turu"] = (short)input.Type,
                ["Borc"] = l.Debit, ["Alacak"] = l.Credit, ["Tutar"] = l.Debit + l.Credit, ["Aciklama"] = l.Description ?? input.Description ?? "", ["BelgeNo"] = l.DocumentNumber ?? "", ["BolumKodu"] = input.Department,
                ["GizliBelge"] = input.Hidden == true, ["ProjeKoduId"] = l.ProjectId, ["DovizTuru"] = l.CurrencyId, ["DovizKuru"] = l.Rate, ["DovizTutar"] = l.CurrencyId <= 1 ? l.Debit + l.Credit : l.ForeignAmount }, ct);
        // The log entry goes under module 11, program 1, with the number, date and debit total.
        await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, Module, 1, id,
            "Muhasebe fişi " + (input.Id == 0 ? "eklendi" : "değiştirildi"), input.Id == 0, ct, details: ErpBusinessLog.Fields(("No", number), ("Tarih", input.Date), ("Tutar", totals.Debit)));
        // beforeCommit runs in the same transaction with the voucher id, so its writes commit or
        // roll back together with the voucher.
        if (beforeCommit != null) await beforeCommit(tx, id, ct);
        // An exception before this line leaves the transaction uncommitted, and disposing it rolls
        // back every write above.
        await tx.CommitAsync(ct);
        return new { id };
    }

    /// <summary>The version a delete or checked mark must send back.</summary>
    internal async Task<object> DeletePreview(int id, CancellationToken ct)
    {
        // Needs the delete right even though it only reads. The version comes from a locked read
        // through Graph.
        if (id < 1) throw new ArgumentException("Muhasebe fişi seçin.");
        var context = await Context(VoucherProgram, "Cikar", ct);
        using var connection = await Company(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var (header, lines) = await Graph(connection, tx, context, id, ct);
        await tx.CommitAsync(ct);
        // canDelete is false for types other than the manual ones, matching the rule Command
        // enforces on delete.
        return new { id, context.Scope, version = AccountingVoucherStore.Version(new { context.Scope, header, lines }), header = AccountingVoucherStore.Exact(header), lines = lines.Count,
            canDelete = AccountingVoucherRules.Types.ContainsKey(Convert.ToInt32(header["Turu"])) };
    }

    /// <summary>
    /// delete removes a manual voucher with its lines (Cikar); otherwise the voucher is marked
    /// checked (Duzenle). Both need the version DeletePreview returned.
    /// </summary>
    internal async Task<object> Command(AccountingVoucherCommand input, bool delete, CancellationToken ct, Func<SqlTransaction, int, CancellationToken, Task>? beforeCommit = null)
    {
        // A checked mark needs the edit right, and a delete needs the delete right.
        if (input.Id < 1) throw new ArgumentException("Muhasebe fişi seçin.");
        var context = await Context(VoucherProgram, delete ? "Cikar" : "Duzenle", ct);
        // A list opened under another user or company must be refreshed first.
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti; listeyi yenileyin.", 409);
        using var connection = await Company(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var (header, lines) = await Graph(connection, tx, context, input.Id, ct);
        // The version is compared under Graph's locks, so no one can change the voucher between
        // this check and the write.
        if (input.Version != AccountingVoucherStore.Version(new { context.Scope, header, lines })) throw new CardRuleException("Fiş değişti. Listeyi yenileyin.", 409);
        if (delete)
        {
            // Deleting is limited to manual types. The checked mark below sets KontrolEdildi on
            // any voucher the user can see.
            if (!AccountingVoucherRules.Types.ContainsKey(Convert.ToInt32(header["Turu"]))) throw new CardRuleException("Bu fiş kaynak belgesinden silinir.", 409);
            // The period lock is checked against the stored voucher date.
            if ((await SqlRowReader.Read(connection, tx, "SELECT TOP(1) Id FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(@module,-1) AND Baslangic<=@date AND Bitis>=@date", settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@module", Module), ("@date", header["Tarih"]))).Count > 0)
                throw new CardRuleException("İlgili tarih muhasebe modülü için kilitli.", 409);
            // Lines and header are deleted in one batch, lines first.
            await SqlRowReader.Read(connection, tx, "DELETE dbo.MuhasebeFisDetaylari WHERE FisId=@id AND SirketKodu=@company;DELETE dbo.MuhasebeFisleri WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@company", context.Company));
        }
        else await SqlRowReader.Read(connection, tx, "UPDATE dbo.MuhasebeFisleri SET KontrolEdildi=1 WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@company", context.Company));
        // Number and date are taken from the header read before the delete, so the log still has
        // them.
        await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, Module, 1, input.Id, delete ? "Muhasebe fişi silindi" : "Muhasebe fişi kontrol edildi", false, ct, delete,
            details: ErpBusinessLog.Fields(("No", header.GetValueOrDefault("No")), ("Tarih", header.GetValueOrDefault("Tarih"))));
        if (beforeCommit != null) await beforeCommit(tx, input.Id, ct);
        await tx.CommitAsync(ct);
        return new { ok = true };
    }

    /// <summary>The voucher's change history, 50 entries a page, newest first.</summary>
    internal async Task<object> RecordInfo(int id, int page, string? search, CancellationToken ct)
    {
        // Page is limited to 1-100000, so the offset stays within int. Example: page 3 gives
        // offset 100.
        if (id < 1 || page is < 1 or > 100000 || search?.Length > 100) throw new ArgumentException("Kayıt bilgisi sorgusu geçersiz.");
        var context = await Context(VoucherProgram, "Oku", ct);
        using var connection = await Company(ct);
        // Graph checks that the voucher exists and is visible before any log row is read.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var (header, _) = await Graph(connection, tx, context, id, ct);
        // The search looks for a substring in header, details and user name joined with spaces,
        // and an empty search matches every entry.
        const string where = " FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=@module AND ProgramNo=1 AND KayitId=@id AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N'')+N' '+COALESCE(CONVERT(nvarchar(max),KullaniciAdiSoyadi),N''))>0)";
        (string, object?)[] values = [("@company", context.Company), ("@module", Module), ("@id", id), ("@search", search ?? ""), ("@offset", (page - 1) * 50)];
        // The count uses the same filter as the page, so total and items agree.
        var total = Convert.ToInt32((await SqlRowReader.Read(connection, tx, "SELECT COUNT(*) total" + where, settings.CommandTimeoutSeconds, ct, values))[0]["total"]);
        var items = await SqlRowReader.Read(connection, tx, "SELECT Id id,Tarih date,Header description,Details details,KullaniciAdiSoyadi [user]" + where + " ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY", settings.CommandTimeoutSeconds, ct, values);
        await tx.CommitAsync(ct);
        // The add and edit stamps come from the voucher header, not from the log.
        return new { added = header.GetValueOrDefault("EkleyenKullaniciAdiSoyadi"), addedAt = header.GetValueOrDefault("EklemeZamani"), edited = header.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi"), editedAt = header.GetValueOrDefault("DuzeltmeZamani"), items, total, page };
    }

    /// <summary>One history entry; the archived earlier state is shown to admins only.</summary>
    internal async Task<AccountingRecordDetail> RecordDetail(int id, int logId, CancellationToken ct)
    {
        if (logId <= 0) throw new ArgumentException("İşlem kaydı geçersiz.");
        // Called only for its checks, the read right and a visible voucher. Its result is
        // discarded.
        _ = await RecordInfo(id, 1, null, ct);
        var context = await Context(VoucherProgram, "Oku", ct);
        using var connection = await Company(ct);
        // The log row must belong to this voucher, module, program and company. Any mismatch gives
        // access denied, not a not-found error.
        var row = (await SqlRowReader.Read(connection, null, "SELECT Header,Details,OncekiHaliHtml FROM dbo.Log WHERE Id=@log AND KayitId=@id AND ModuleNo=@module AND ProgramNo=1 AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct,
            ("@log", logId), ("@id", id), ("@module", Module), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var html = row.GetValueOrDefault("OncekiHaliHtml") as byte[];
        // 16 * 1024 * 1024 bytes is the cap on the archived state.
        if (html is { Length: > 16 * 1024 * 1024 }) throw new ArgumentException("Arşiv 16 MB sınırını aşıyor.");
        // Only admins get the decoded earlier state, and an empty archive decodes to nothing.
        var decoded = context.Admin && html is { Length: > 0 } ? RecordAuditHtml.Decode(html) : null;
        // The HTML link is given only when decoded content exists.
        return new(Convert.ToString(row.GetValueOrDefault("Header")) ?? "", Convert.ToString(row.GetValueOrDefault("Details")) ?? "", decoded, decoded is null ? null : $"/api/accounting/vouchers/{id}/record-info/{logId}/html");
    }

    /// <summary>The voucher and its lines under lock inside the caller's transaction; see Read.</summary>
    async Task<(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines)> Graph(SqlConnection connection, SqlTransaction tx, AccountingVoucherContext context, int id, CancellationToken ct)
    {
        // UPDLOCK and HOLDLOCK keep the header locked until the caller commits, so a version
        // computed from it stays valid for the write.
        var header = (await SqlRowReader.Read(connection, tx, "SELECT * FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company))).SingleOrDefault();
        if (header is null || !context.Visible(header)) throw new ErpAccessDeniedException();
        // Lines are selected by voucher id only, and the account's code and name come from a left
        // join.
        var lines = await SqlRowReader.Read(connection, tx, "SELECT d.*,p.Kod HesapKodu,p.Adi HesapAdi FROM dbo.MuhasebeFisDetaylari d WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu WHERE d.FisId=@id ORDER BY d.Id", settings.CommandTimeoutSeconds, ct, ("@id", id));
        // Because the lines query has no company filter, each line's company and visibility are
        // checked here, and one bad line rejects the whole voucher.
        if (lines.Any(l => Convert.ToString(l.GetValueOrDefault("SirketKodu")) != context.Company || !context.Visible(l))) throw new ErpAccessDeniedException();
        return (header, lines);
    }

    async Task<int> Write(SqlConnection connection, SqlTransaction tx, string table, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        // The table schema is read on every call, once per line when Save writes lines.
        var schema = await SqlRecordSchema.Read(connection, tx, table, settings.CommandTimeoutSeconds, ct);
        // Decimal values are passed through ComputedDecimal against the schema before validation.
        foreach (var f in values.Keys.ToArray()) if (values[f] is decimal d) values[f] = SqlRecordSchema.ComputedDecimal(schema, f, d);
        // Validation runs with the insert flag set when id is 0, and SqlRecordWriter then inserts
        // or updates by Id.
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, "Id", id, values, settings.CommandTimeoutSeconds, ct);
    }
}
