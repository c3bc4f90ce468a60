using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Evrim pool records (dbo.EntegrasyonEvrimTemp) in accounting: the pool rows of one Evrim voucher
/// (same type, voucher number and date as the chosen record) post as one manual voucher through
/// Save, and the unpost deletes that voucher through Command. The pool rows are marked inside the
/// voucher's own transaction. All run under the voucher program, as the accounting transfer does.
/// </summary>
internal sealed partial class AccountingVoucherService
{
    /// <summary>Evrim vouchers post as Mahsup (90), the voucher preference's default (a guess: the checkout names no type).</summary>
    const int EvrimVoucherType = 90;

    /// <summary>The pool rows of the voucher, their version, the leaf accounts found for their codes and the automatic number's template.</summary>
    sealed record EvrimVoucher(List<Dictionary<string, object?>> Rows, string Version, Dictionary<string, int> Accounts, List<string> Missing, ErpNumberOption? Template, string Department);

    /// <summary>What posting the pool record would write, with the version the post must send back.</summary>
    internal async Task<object> EvrimPreview(int id, CancellationToken ct)
    {
        if (id < 1) throw new ArgumentException("Evrim kaydı seçin.");
        var context = await Context(VoucherProgram, "Oku", ct);
        var voucher = await Evrim(context, id, ct);
        var lines = EvrimLines(voucher, false);
        var totals = AccountingVoucherBalance.Calculate(lines.Select(l => new AccountingVoucherAmount(l.Line.Debit, l.Line.Credit)).ToList(), null);
        return new { id, context.Scope, voucher.Version, type = EvrimVoucherType, date = voucher.Rows[0]["Tarih"], description = voucher.Rows[0].GetValueOrDefault("FisAciklama"),
            department = voucher.Department, number = voucher.Template?.Preview, posted = EvrimPosted(voucher.Rows), rows = voucher.Rows.Select(AccountingVoucherStore.Exact).ToList(),
            lines = EvrimWire(lines), summary = EvrimWire(EvrimLines(voucher, true)), debit = Exact(totals.Debit), credit = Exact(totals.Credit), difference = Exact(totals.Difference), missingAccounts = voucher.Missing };
    }

    /// <summary>
    /// Posts the pool record's voucher with a manual number or the first number template of the
    /// user's department ("automatic"); Summarize joins lines of the same account and side.
    /// </summary>
    internal async Task<object> EvrimPost(EvrimPostingCommand input, CancellationToken ct)
    {
        if (input.Id < 1 || input.NumberMode is not ("manual" or "automatic")) throw new ArgumentException("Evrim muhasebe aktarımı geçersiz.");
        if (!input.Confirmed) throw new CardRuleException("Evrim muhasebe aktarımını onaylayın.", 409);
        var context = await Context(VoucherProgram, "Ekle", ct);
        var voucher = await Evrim(context, input.Id, ct);
        if (input.Scope != context.Scope || input.Version != voucher.Version) throw new CardRuleException("Evrim kaydı veya kullanıcı/şirket değişti. Önizlemeyi yenileyin.", 409);
        if (EvrimPosted(voucher.Rows)) throw new CardRuleException("Evrim kaydı zaten muhasebeleşmiş.", 409);
        if (voucher.Missing.Count > 0) throw new ArgumentException("Muhasebe hesabı bulunamadı veya alt hesap değil: " + string.Join(", ", voucher.Missing));
        var template = input.NumberMode == "automatic" ? voucher.Template ?? throw new ArgumentException("Muhasebe fişi için numara şablonu yok; numarayı elle girin.") : null;
        var save = new AccountingVoucherSave(0, context.Scope, AccountingVoucherStore.Version(new { }), EvrimVoucherType, Convert.ToDateTime(voucher.Rows[0]["Tarih"]), template?.Preview ?? input.Number,
            template?.Mode ?? "manual", template?.Id ?? 0, voucher.Department, Convert.ToString(voucher.Rows[0].GetValueOrDefault("FisAciklama")), false, EvrimLines(voucher, input.Summarize).Select(l => l.Line).ToList());
        return await Save(save, ct, async (tx, id, token) =>
        {
            // The rows are read again under lock in the voucher's transaction; a change since the
            // preview rolls the voucher back.
            var rows = await EvrimRows(tx.Connection, tx, context, input.Id, token);
            if (AccountingVoucherStore.Version(new { context.Scope, rows }) != voucher.Version) throw new CardRuleException("Evrim kaydı değişti. Önizlemeyi yenileyin.", 409);
            await SqlRowReader.Read(tx.Connection, tx, SqlXmlList.Materialize("@ids") + $"UPDATE dbo.EntegrasyonEvrimTemp SET Muhasebelesiti=1,MuhasebeFisId=@voucher WHERE SirketKodu=@company AND Id IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@ids")})",
                settings.CommandTimeoutSeconds, token, ("@ids", SqlXmlList.Serialize(rows.Select(r => r["Id"]))), ("@voucher", id), ("@company", context.Company));
            await ErpBusinessLog.Write(tx.Connection, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, 40, 1, input.Id, "Evrim muhasebe fişi oluşturuldu", false, token, details: $"Muhasebe fişi #{id}, {rows.Count} Evrim kaydı.");
        });
    }

    /// <summary>The pool rows of the record's voucher and the accounting vouchers they are linked to.</summary>
    internal async Task<object> EvrimRelated(int id, CancellationToken ct)
    {
        if (id < 1) throw new ArgumentException("Evrim kaydı seçin.");
        var context = await Context(VoucherProgram, "Oku", ct);
        using var connection = await Company(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var rows = await EvrimRows(connection, tx, context, id, ct);
        var ids = rows.Select(r => Convert.ToInt32(r.GetValueOrDefault("MuhasebeFisId") ?? 0)).Where(v => v > 0).Distinct();
        var vouchers = await SqlRowReader.Read(connection, tx, SqlXmlList.Materialize("@ids") + $"SELECT f.*,(SELECT SUM(d.Borc) FROM dbo.MuhasebeFisDetaylari d WHERE d.FisId=f.Id) ToplamBorc,(SELECT SUM(d.Alacak) FROM dbo.MuhasebeFisDetaylari d WHERE d.FisId=f.Id) ToplamAlacak FROM dbo.MuhasebeFisleri f WHERE f.SirketKodu=@company AND f.Id IN(SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@ids")}) ORDER BY f.Id",
            settings.CommandTimeoutSeconds, ct, ("@ids", SqlXmlList.Serialize(ids)), ("@company", context.Company));
        await tx.CommitAsync(ct);
        return new { id, rows = rows.Select(AccountingVoucherStore.Exact).ToList(), vouchers = vouchers.Where(context.Visible).Select(AccountingVoucherStore.Exact).ToList() };
    }

    /// <summary>
    /// The voucher the pool record is posted to: its delete preview (execute false), or its delete
    /// with the preview's version, which also frees every pool row posted to it.
    /// </summary>
    internal async Task<object> EvrimUnpost(EvrimPostingCommand input, bool execute, CancellationToken ct)
    {
        if (input.Id < 1) throw new ArgumentException("Evrim kaydı seçin.");
        if (execute && !input.Confirmed) throw new CardRuleException("Evrim muhasebe fişinin silinmesini onaylayın.", 409);
        var context = await Context(VoucherProgram, "Cikar", ct);
        int voucher;
        using (var connection = await Company(ct))
        {
            var row = (await SqlRowReader.Read(connection, null, "SELECT MuhasebeFisId FROM dbo.EntegrasyonEvrimTemp WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@company", context.Company))).SingleOrDefault()
                ?? throw new ErpAccessDeniedException();
            voucher = Convert.ToInt32(row["MuhasebeFisId"] ?? 0);
        }
        if (voucher < 1) throw new CardRuleException("Evrim kaydının muhasebe fişi yok.", 409);
        if (!execute) return await DeletePreview(voucher, ct);
        return await Command(new(voucher, input.Scope, input.Version), true, ct, async (tx, id, token) =>
        {
            (string, object?)[] values = [("@voucher", id), ("@company", context.Company)];
            var rows = await SqlRowReader.Read(tx.Connection, tx, "SELECT Id FROM dbo.EntegrasyonEvrimTemp WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MuhasebeFisId=@voucher", settings.CommandTimeoutSeconds, token, values);
            if (!rows.Any(r => Convert.ToInt32(r["Id"]) == input.Id)) throw new CardRuleException("Evrim kaydı değişti. Önizlemeyi yenileyin.", 409);
            await SqlRowReader.Read(tx.Connection, tx, "UPDATE dbo.EntegrasyonEvrimTemp SET Muhasebelesiti=0,MuhasebeFisId=0 WHERE SirketKodu=@company AND MuhasebeFisId=@voucher", settings.CommandTimeoutSeconds, token, values);
            await ErpBusinessLog.Write(tx.Connection, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, 40, 1, input.Id, "Evrim muhasebe fişi silindi", false, token, true, details: $"Muhasebe fişi #{id}, {rows.Count} Evrim kaydı.");
        });
    }

    async Task<EvrimVoucher> Evrim(AccountingVoucherContext context, int id, CancellationToken ct)
    {
        using var connection = await Company(ct);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var rows = await EvrimRows(connection, tx, context, id, ct);
        var codes = rows.Select(r => (Convert.ToString(r.GetValueOrDefault("HesapNo")) ?? "").Trim()).Distinct().ToArray();
        var accounts = (await SqlRowReader.Read(connection, tx, SqlXmlList.Materialize("@codes") + $"SELECT r.Id,r.Kod FROM dbo.MuhasebeHesapPlani r WITH(HOLDLOCK) WHERE r.SirketKodu=@company AND r.Kod IN(SELECT value FROM {SqlXmlList.Rows("@codes")}) AND " + SqlCardCodeLookup.AccountingLeaf("r"),
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@codes", SqlXmlList.Serialize(codes)))).ToDictionary(r => Convert.ToString(r["Kod"])!, r => Convert.ToInt32(r["Id"]));
        // The voucher is written in the user's default department, as the integrations do.
        var department = menu.AktifKullanici?.DefaultDepartmentCode ?? "";
        var template = (await ErpNumbering.Read(connection, tx, new(context.Company, context.UserId, department, Module, EvrimVoucherType), ct)).FirstOrDefault(n => n.Preview != "");
        await tx.CommitAsync(ct);
        return new(rows, AccountingVoucherStore.Version(new { context.Scope, rows }), accounts, codes.Where(c => !accounts.ContainsKey(c)).ToList(), template, department);
    }

    /// <summary>
    /// The record and the rows sharing its type, voucher number and date (the grouping is a guess:
    /// an Evrim voucher is taken to be one number on one day). A missing record or one of another
    /// company is denied.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> EvrimRows(SqlConnection connection, SqlTransaction tx, AccountingVoucherContext context, int id, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(connection, tx, "SELECT e.* FROM dbo.EntegrasyonEvrimTemp k WITH(UPDLOCK,HOLDLOCK) JOIN dbo.EntegrasyonEvrimTemp e WITH(UPDLOCK,HOLDLOCK) ON e.SirketKodu=k.SirketKodu AND (e.Id=k.Id OR ISNULL(e.Tip,N'')=ISNULL(k.Tip,N'') AND ISNULL(e.FisNo,N'')=ISNULL(k.FisNo,N'') AND e.Tarih=k.Tarih) WHERE k.Id=@id AND k.SirketKodu=@company ORDER BY e.Id",
            settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", context.Company));
        return rows.Count == 0 ? throw new ErpAccessDeniedException() : rows;
    }

    static bool EvrimPosted(List<Dictionary<string, object?>> rows) => rows.Any(r => r.GetValueOrDefault("Muhasebelesiti") is true || Convert.ToInt32(r.GetValueOrDefault("MuhasebeFisId") ?? 0) > 0);

    /// <summary>A debit line for Borc and a credit line for Alacak of each row; summarize totals each account's side into one line.</summary>
    static List<(string Account, AccountingVoucherLine Line)> EvrimLines(EvrimVoucher voucher, bool summarize)
    {
        var lines = new List<(string Account, AccountingVoucherLine Line)>();
        foreach (var r in voucher.Rows)
        {
            var code = (Convert.ToString(r.GetValueOrDefault("HesapNo")) ?? "").Trim();
            var account = voucher.Accounts.GetValueOrDefault(code);
            decimal debit = Convert.ToDecimal(r.GetValueOrDefault("Borc") ?? 0m), credit = Convert.ToDecimal(r.GetValueOrDefault("Alacak") ?? 0m);
            if (debit != 0) lines.Add((code, new(0, account, debit, 0, Convert.ToString(r.GetValueOrDefault("FisAciklama")), Convert.ToString(r.GetValueOrDefault("FaturaNo")))));
            if (credit != 0) lines.Add((code, new(0, account, 0, credit, Convert.ToString(r.GetValueOrDefault("FisAciklama")), Convert.ToString(r.GetValueOrDefault("FaturaNo")))));
        }
        // A summarized line carries no text of its own, so it takes the voucher's description.
        return summarize ? lines.GroupBy(l => (l.Account, l.Line.Debit > 0)).Select(g => (g.Key.Account, new AccountingVoucherLine(0, g.First().Line.AccountId, g.Sum(l => l.Line.Debit), g.Sum(l => l.Line.Credit), null, null))).ToList() : lines;
    }

    static List<object> EvrimWire(List<(string Account, AccountingVoucherLine Line)> lines)
        => lines.Select(l => (object)new { account = l.Account, accountId = l.Line.AccountId, debit = Exact(l.Line.Debit), credit = Exact(l.Line.Credit), description = l.Line.Description, document = l.Line.DocumentNumber }).ToList();
}
