/*
 * Serves the accounting reports: the trial balance, the analytic, journal and ledger reports
 * chosen by a mode, per-user pivot layouts, and the ERP designs of those modes with their designer
 * sessions. Each endpoint resolves its mode through ReportModes and checks that mode's program
 * permission through Context before it reads any data. ReportLines is the single query behind the
 * trial balance, the reports and the designer data, and ReportRows orders its rows for each mode.
 * An ERP design's version is the uppercase SHA-256 hex of its bytes, computed in SQL and in C#.
 * Each save, delete, default or open compares the caller's version, so a stale list gets a 409.
 */
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The accounting reports: trial balance, the analytic (muavin), journal and ledger reports with
/// their pivot layouts, their legacy (ERP) layouts and the report designer over their data.
/// </summary>
internal sealed partial class AccountingVoucherService
{
    /// <summary>Each report mode's program and the ERP layout module and type of its legacy designs.</summary>
    internal static readonly IReadOnlyDictionary<string, (string Title, string Program, int Module, int Type)> ReportModes = new Dictionary<string, (string, string, int, int)>
    {
        // The key is the mode string the client sends. Module and Type select the rows of
        // ReportsLayout and KullaniciDizaynOndegerleri and the print data catalog entry for that
        // mode.
        ["analytic"] = ("Muavin Raporu", "13-3-14", 99, 104), ["journal"] = ("Yevmiye Defteri", "13-3-1", 11, 3), ["ledger"] = ("Büyük Defter", "13-3-2", 11, 4)
    };

    /// <summary>
    /// A null mode is looked up as the empty key, which is not in the table, so null and unknown
    /// modes both throw ArgumentException.
    /// </summary>
    static (string Title, string Program, int Module, int Type) ReportMode(string? mode)
        => ReportModes.TryGetValue(mode ?? "", out var value) ? value : throw new ArgumentException("Muhasebe rapor türü geçersiz.");

    internal async Task<object> GeneralTrialOptions(CancellationToken ct)
    {
        // The trial balance takes its permission from program 13-3-3, not from ReportModes.
        var context = await Context("13-3-3", "Oku", ct);
        var today = DateTime.Today;
        // The default range runs from January 1 of the current year to today.
        return new { from = new DateTime(today.Year, 1, 1), to = today, levels = new[] { 0, 1, 2, 3, 4, 5 }, canHidden = context.CanHidden };
    }

    /// <summary>
    /// Debit, credit and balance per account code in the range, totalled up to the level's code
    /// segments (100.01.001 at level 2 counts under 100.01).
    /// </summary>
    internal async Task<object> GeneralTrial(GeneralTrialFilter input, CancellationToken ct)
    {
        // Level 0 keeps full account codes. Levels above 10 are refused before any permission or
        // database work.
        if (input.Level is < 0 or > 10) throw new ArgumentException("Hesap seviyesi geçersiz.");
        var context = await Context("13-3-3", "Oku", ct);
        // No account bounds are passed, so every account in the date range is read, still under
        // ReportLines' row limit and department check.
        var lines = await ReportLines(context, input.From, input.To, null, null, input.Hidden, ct);
        return new { rows = TrialRows(lines, input.Level).Select(AccountingVoucherStore.Exact).ToList(), input.From, input.To, input.Level };
    }

    /// <summary>The trial balance rows of the lines, for the screen and the trial-balance prints (11/2, 11/8).</summary>
    internal static List<Dictionary<string, object?>> TrialRows(List<Dictionary<string, object?>> lines, int level)
        => lines.GroupBy(l => Level(Convert.ToString(l["HesapKodu"]) ?? "", level)).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g =>
        {
            // Null amounts count as zero, and Bakiye is debit minus credit. For example, lines on
            // 100.01.001 with debit 50 and on 100.01.002 with credit 20 make one level-2 row
            // 100.01 with Borc 50, Alacak 20 and Bakiye 30.
            decimal debit = g.Sum(l => Convert.ToDecimal(l["Borc"] ?? 0m)), credit = g.Sum(l => Convert.ToDecimal(l["Alacak"] ?? 0m));
            // The account name is kept only at level 0, where each group holds one code. At higher
            // levels a group mixes codes with different names, so HesapAdi is null.
            return new Dictionary<string, object?> { ["HesapKodu"] = g.Key, ["HesapAdi"] = level == 0 ? g.First()["HesapAdi"] : null, ["Borc"] = debit, ["Alacak"] = credit, ["Bakiye"] = debit - credit };
        }).ToList();

    /// <summary>
    /// Keeps the first `level` dot-separated segments. A code with fewer segments stays whole, so
    /// "100" at level 2 is still "100".
    /// </summary>
    static string Level(string code, int level) => level == 0 ? code : string.Join('.', code.Split('.').Take(level));

    internal async Task<object> ReportOptions(string? mode, CancellationToken ct)
    {
        // An unknown mode throws here, before the permission check. A null mode skips the lookup
        // and returns the options of all modes.
        var selected = mode is null ? null : (object?)ReportMode(mode);
        var context = await Context(VoucherProgram, "Oku", ct);
        var today = DateTime.Today;
        return new { modes = ReportModes.Select(m => new { mode = m.Key, title = m.Value.Title }), mode, from = new DateTime(today.Year, 1, 1), to = today, canHidden = context.CanHidden, context.Scope };
    }

    /// <summary>The voucher lines of the range (and account code range) in the mode's order, ledger lines with their running balance.</summary>
    internal async Task<object> Report(AccountingReportFilter input, CancellationToken ct)
    {
        var mode = ReportMode(input.Mode);
        // Each mode is guarded by its own program's read permission, not by the voucher program.
        var context = await Context(mode.Program, "Oku", ct);
        return new { rows = (await ReportRows(context, input, ct)).Select(AccountingVoucherStore.Exact).ToList(), mode = input.Mode };
    }

    async Task<List<Dictionary<string, object?>>> ReportRows(AccountingVoucherContext context, AccountingReportFilter input, CancellationToken ct)
    {
        var lines = await ReportLines(context, input.From, input.To, input.AccountFrom, input.AccountTo, input.Hidden, ct);
        // Journal order puts lines with a journal number first, by that number and then by date.
        // Lines whose voucher has no journal number, or that have no voucher row at all, come
        // last.
        if (input.Mode == "journal") return lines.OrderBy(l => l["YevmiyeNo"] is null ? 1 : 0).ThenBy(l => Convert.ToInt32(l["YevmiyeNo"] ?? 0)).ThenBy(l => l["Tarih"]).ToList();
        // Analytic and ledger rows are sorted ordinally by account code, then by date, then by
        // line id, so lines on the same date keep a fixed order.
        var ordered = lines.OrderBy(l => Convert.ToString(l["HesapKodu"]), StringComparer.Ordinal).ThenBy(l => l["Tarih"]).ThenBy(l => Convert.ToInt32(l["Id"])).ToList();
        if (input.Mode == "ledger")
            foreach (var account in ordered.GroupBy(l => l["HesapKodu"]))
            {
                // The running balance restarts at zero for each account and counts only lines
                // inside the range. For example, debit 100 followed by credit 30 gives Bakiye 100
                // and then 70. Bakiye is written into the row dictionaries themselves.
                decimal balance = 0;
                foreach (var l in account) l["Bakiye"] = balance += Convert.ToDecimal(l["Borc"] ?? 0m) - Convert.ToDecimal(l["Alacak"] ?? 0m);
            }
        return ordered;
    }

    /// <summary>
    /// The lines of the range with their voucher and account, at most 200,000. A line or voucher of
    /// a department the user can't see is refused rather than left out, so no total is partial.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> ReportLines(AccountingVoucherContext context, DateTime from, DateTime to, string? accountFrom, string? accountTo, bool hidden, CancellationToken ct)
    {
        // 1753 is the earliest year SQL Server's datetime accepts. `to` stops at year 9998 because
        // the query adds a day to it. Account bounds are limited to 100 characters.
        if (from.Year < 1753 || to < from || to.Year > 9998 || accountFrom?.Length > 100 || accountTo?.Length > 100) throw new ArgumentException("Rapor aralığı geçersiz.");
        // A request for hidden documents from a user without that right is refused rather than
        // quietly filtered.
        if (hidden && !context.CanHidden) throw new ErpAccessDeniedException();
        using var connection = await Company(ct);
        // TOP(200001) reads one row past the limit so an overflow can be detected. @to is the day
        // after `to` and exclusive, so the whole last day counts. An empty bound is open. The
        // upper bound also admits sub accounts of @last, since "120.01" sorts after "120" and
        // would fail p.Kod<=@last alone.
        var rows = await SqlRowReader.Read(connection, null, "SELECT TOP(200001) d.Id,d.FisId,d.Tarih,d.Borc,d.Alacak,d.Aciklama,d.BelgeNo,d.BolumKodu,d.GizliBelge,p.Kod HesapKodu,p.Adi HesapAdi,f.No FisNo,f.Turu FisTuru,f.YevmiyeNo,f.BolumKodu FisBolumKodu,f.GizliBelge FisGizli " +
            "FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu LEFT JOIN dbo.MuhasebeFisleri f ON f.Id=d.FisId AND f.SirketKodu=d.SirketKodu " +
            "WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@to AND (@first=N'' OR p.Kod>=@first) AND (@last=N'' OR p.Kod<=@last OR p.Kod LIKE @last+N'.%') AND (@hidden=1 OR ISNULL(d.GizliBelge,0)=0 AND ISNULL(f.GizliBelge,0)=0)",
            settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@from", from.Date), ("@to", to.Date.AddDays(1)), ("@first", accountFrom ?? ""), ("@last", accountTo ?? ""), ("@hidden", hidden));
        // Too many rows is a 409 asking for a narrower range, not a cut-off result.
        if (rows.Count > 200000) throw new CardRuleException("Rapor 200.000 satırı aşıyor; aralığı daraltın.", 409);
        // Both the line's and the voucher's department must be visible. The voucher department is
        // checked only when the joined voucher has one.
        if (rows.Any(r => !context.Department(r["BolumKodu"]) || r["FisBolumKodu"] is not null && !context.Department(r["FisBolumKodu"]))) throw new ErpAccessDeniedException();
        return rows;
    }

    /// <summary>
    /// The caller owns the system connection and this method opens it. The key "accounting-report:"
    /// plus the mode keeps each mode's pivot layouts apart for each user and company.
    /// </summary>
    async Task<WebPivotLayoutStore> Layouts(string mode, SqlConnection system, CancellationToken ct)
    {
        var context = await Context(ReportMode(mode).Program, "Oku", ct);
        await system.OpenAsync(ct);
        return new(system, settings.CommandTimeoutSeconds, context.UserId, context.Bank.CompanyId, context.UserName, "accounting-report:" + mode);
    }

    internal async Task<object> ReportLayouts(CancellationToken ct, string mode)
    {
        using var system = menu.SistemBaglantisiOlustur();
        return new { rows = await (await Layouts(mode, system, ct)).List(ct) };
    }

    internal async Task<object> ReportLayoutSave(PivotLayoutSave input, CancellationToken ct, string mode)
    {
        using var system = menu.SistemBaglantisiOlustur();
        var store = await Layouts(mode, system, ct);
        // The scope is checked after the permission check inside Layouts and before any write.
        DemandScope(input.Scope);
        if (string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 100) throw new ArgumentException("Düzen adı girin (en fazla 100 karakter).");
        var (id, revision) = await store.Save(input, ct);
        return new { id, revision };
    }

    internal async Task<object> ReportLayoutDelete(PivotLayoutDelete input, CancellationToken ct, string mode)
    {
        using var system = menu.SistemBaglantisiOlustur();
        var store = await Layouts(mode, system, ct);
        DemandScope(input.Scope);
        await store.Delete(input, ct);
        return new { ok = true };
    }

    void DemandScope(string scope)
    {
        // The scope is the user id, company number and active company id joined by colons. A
        // screen opened under another user or company gets a 409 instead of writing into the
        // current one.
        if (scope != $"{menu.AktifKullanici!.Id}:{menu.SirketNo}:{menu.AktifSirket.Id}") throw new CardRuleException("Kullanıcı/şirket değişti; ekranı yeniden açın.", 409);
    }

    /// <summary>The mode's ERP layouts of this company (and shared ones), with their content versions and the user's default.</summary>
    internal async Task<object> LegacyReportLayouts(CancellationToken ct, string mode)
    {
        var m = ReportMode(mode);
        var context = await Context(m.Program, "Oku", ct);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // CONVERT style 2 gives uppercase hex without a 0x prefix, the same form
        // Convert.ToHexString produces, so SQL and C# versions compare as equal strings. Rows with
        // no company are returned as shared.
        var rows = await SqlRowReader.Read(system, null, "SELECT ID id,Adi name,StandartDesing standard,CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2) version,CAST(CASE WHEN SirketNo IS NULL THEN 1 ELSE 0 END AS bit) shared FROM dbo.ReportsLayout WHERE Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL) ORDER BY Adi,ID",
            settings.CommandTimeoutSeconds, ct, ("@module", m.Module), ("@type", m.Type), ("@company", context.Company));
        // defaultId is null when the user has no default for this module and type.
        var preferred = await SqlRowReader.Read(system, null, "SELECT TOP(1) DizaynId FROM dbo.KullaniciDizaynOndegerleri WHERE KullId=@user AND Modul=@module AND Tur=@type", settings.CommandTimeoutSeconds, ct, ("@user", context.UserId), ("@module", m.Module), ("@type", m.Type));
        // canEdit asks for edit permission on the mode's program directly and returns false
        // instead of throwing.
        return new { rows, defaultId = preferred.FirstOrDefault()?.GetValueOrDefault("DizaynId"), canEdit = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, m.Program) };
    }

    /// <summary>The designer session's layout becomes a new ERP layout of the session's mode, or replaces the one it was opened with.</summary>
    internal async Task<object> SaveLegacyReportLayout(AccountingLegacySave input, WebReportDesignerHost host, CancellationToken ct)
    {
        // Id 0 means a new design, and negative ids are refused.
        if (string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 100 || input.Id < 0) throw new ArgumentException("Dizayn adı girin (en fazla 100 karakter).");
        var session = await ReportWorkspaceScope(input.Session, host, ct);
        // The mode comes from the session, not the request, so a session can save only into the
        // mode it was opened for.
        var m = ReportMode(session.ReportScope);
        // Inserting needs Ekle and replacing needs Duzenle on the mode's program.
        var context = await Context(m.Program, input.Id == 0 ? "Ekle" : "Duzenle", ct);
        // The layout bytes are read and validated before the save lock is taken.
        var bytes = await ReportSessionLayout(session, ct);
        return await host.WithLayoutSaveLock(session.Id, async () =>
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            await using var tx = (SqlTransaction)await system.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
            // A replace must match id, mode, company and version together. A shared design,
            // another company's design, or one changed since the list was read updates no row and
            // gives a 409.
            int id = input.Id;
            // A new design belongs to the current company, is not standard, has one copy, and
            // takes its id from OUTPUT.
            if (id == 0)
                id = Convert.ToInt32((await SqlRowReader.Read(system, tx, "INSERT dbo.ReportsLayout(Adi,DirectCopy,KayitTarihi,Modul,KopyaSayisi,Report,SirketNo,StandartDesing,Tur) OUTPUT INSERTED.ID id VALUES(@name,0,GETDATE(),@module,1,@bytes,@company,0,@type)",
                    settings.CommandTimeoutSeconds, ct, ("@name", input.Name.Trim()), ("@module", m.Module), ("@bytes", bytes), ("@company", context.Company), ("@type", m.Type))).Single()["id"]);
            else if ((await SqlRowReader.Read(system, tx, "UPDATE dbo.ReportsLayout SET Adi=@name,Report=@bytes OUTPUT INSERTED.ID WHERE ID=@id AND Modul=@module AND Tur=@type AND SirketNo=@company AND CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2)=@version",
                    settings.CommandTimeoutSeconds, ct, ("@name", input.Name.Trim()), ("@bytes", bytes), ("@id", id), ("@module", m.Module), ("@type", m.Type), ("@company", context.Company), ("@version", input.Version ?? ""))).Count != 1)
                throw new CardRuleException("Dizayn değişti veya bu şirkete ait değil. Listeyi yenileyin.", 409);
            // The log entry is marked as an insert only when input.Id was 0.
            await ErpBusinessLog.Write(system, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, m.Module, m.Type, id, "Muhasebe rapor dizaynı kaydedildi", input.Id == 0, ct, details: ErpBusinessLog.Card(id, input.Name.Trim()));
            await tx.CommitAsync(ct);
            // The new version uses the same hex form as SQL. It is returned to the client and
            // stored in the session.
            var version = Convert.ToHexString(SHA256.HashData(bytes));
            host.UpdateVersion(session.Id, version);
            return new { id, version };
        }, ct);
    }

    internal async Task<object> DeleteLegacyReportLayout(AccountingLegacyDefault input, CancellationToken ct, string mode)
    {
        var m = ReportMode(mode);
        // Deleting needs Cikar on the mode's program.
        var context = await Context(m.Program, "Cikar", ct);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        await using var tx = (SqlTransaction)await system.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Only this company's own layouts are deleted; shared ones (no company) stay.
        if ((await SqlRowReader.Read(system, tx, "DELETE dbo.ReportsLayout OUTPUT DELETED.ID WHERE ID=@id AND Modul=@module AND Tur=@type AND SirketNo=@company AND CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2)=@version",
                settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@module", m.Module), ("@type", m.Type), ("@company", context.Company), ("@version", input.Version ?? ""))).Count != 1)
            throw new CardRuleException("Dizayn değişti veya bu şirkete ait değil. Listeyi yenileyin.", 409);
        // Users' defaults that point at the deleted design are removed in the same transaction, so
        // no default names a design that no longer exists.
        await SqlRowReader.Read(system, tx, "DELETE dbo.KullaniciDizaynOndegerleri WHERE DizaynId=@id AND Modul=@module AND Tur=@type", settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@module", m.Module), ("@type", m.Type));
        await ErpBusinessLog.Write(system, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, m.Module, m.Type, input.Id, "Muhasebe rapor dizaynı silindi", false, ct, true);
        await tx.CommitAsync(ct);
        return new { ok = true };
    }

    /// <summary>The user's own default layout of the mode.</summary>
    internal async Task<object> SetLegacyReportDefault(AccountingLegacyDefault input, CancellationToken ct, string mode)
    {
        var m = ReportMode(mode);
        // Setting a default needs only read permission, because it writes just the user's own
        // default row.
        var context = await Context(m.Program, "Oku", ct);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        await using var tx = (SqlTransaction)await system.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Shared designs may be chosen here. HOLDLOCK keeps the checked row from being changed or
        // deleted until the default is committed.
        if ((await SqlRowReader.Read(system, tx, "SELECT ID FROM dbo.ReportsLayout WITH(HOLDLOCK) WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL) AND CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2)=@version",
                settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@module", m.Module), ("@type", m.Type), ("@company", context.Company), ("@version", input.Version ?? ""))).Count != 1)
            throw new CardRuleException("Dizayn değişti. Listeyi yenileyin.", 409);
        // Update-then-insert under UPDLOCK,HOLDLOCK makes a concurrent call for the same user,
        // module and type wait rather than insert a second default.
        await SqlRowReader.Read(system, tx, "UPDATE dbo.KullaniciDizaynOndegerleri WITH(UPDLOCK,HOLDLOCK) SET DizaynId=@id WHERE KullId=@user AND Modul=@module AND Tur=@type;IF @@ROWCOUNT=0 INSERT dbo.KullaniciDizaynOndegerleri(KullId,Modul,Tur,DizaynId) VALUES(@user,@module,@type,@id)",
            settings.CommandTimeoutSeconds, ct, ("@id", input.Id), ("@user", context.UserId), ("@module", m.Module), ("@type", m.Type));
        await tx.CommitAsync(ct);
        return new { ok = true };
    }

    /// <summary>
    /// A designer session over the report's data and the chosen ERP layout (or an empty design);
    /// the session remembers the mode for its save.
    /// </summary>
    internal async Task<object> OpenReportWorkspace(AccountingWorkspaceOpen input, WebReportDesignerHost host, CancellationToken ct)
    {
        // A missing filter gives a null mode, which ReportMode refuses.
        var m = ReportMode(input.Filter?.Mode);
        var context = await Context(m.Program, "Oku", ct);
        byte[] layout = [];
        // A LayoutId of 0 or less opens an empty design.
        if (input.LayoutId > 0)
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // A design of another company or mode reads no row and is refused as access denied,
            // not as not found.
            var row = (await SqlRowReader.Read(system, null, "SELECT Report FROM dbo.ReportsLayout WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)", settings.CommandTimeoutSeconds, ct,
                ("@id", input.LayoutId), ("@module", m.Module), ("@type", m.Type), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            layout = row["Report"] as byte[] ?? [];
            // The version is compared case-insensitively with the hash of the bytes just read.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(layout)), input.Version, StringComparison.OrdinalIgnoreCase)) throw new CardRuleException("Dizayn değişti. Listeyi yenileyin.", 409);
        }
        // The rows come from ReportRows with the session's filter, so the designer sees the same
        // rows and order as Report.
        return await ReportSession(host, context, input, layout, await ReportRows(context, input.Filter!, ct), ct);
    }

    /// <summary>
    /// The session opens in the designer site's Default.aspx as a "layout" session over the rows as
    /// its report data (report-data.json, named as the mode's print names its data); an empty design
    /// starts from a blank A4 layout.
    /// </summary>
    internal static async Task<object> ReportSession(WebReportDesignerHost host, AccountingVoucherContext context, AccountingWorkspaceOpen input, byte[] layout, List<Dictionary<string, object?>> rows, CancellationToken ct)
    {
        // Column names come from the first row's keys. A column is decimal when its first non-null
        // value is a decimal, otherwise string, so an all-null column is string. With no rows
        // there are no columns.
        var columns = rows.FirstOrDefault()?.Keys.Select(k => new ReportDataColumn(k, rows.Select(r => r[k]).FirstOrDefault(v => v is not null) is decimal ? "decimal" : "string")).ToArray() ?? [];
        // The catalog entry for the mode's module and type supplies the data set, member and
        // report class names the data is registered under.
        var mode = ReportMode(input.Filter!.Mode); var print = ReportDataCatalog.Mode(mode.Module, mode.Type);
        var data = new ReportDataSnapshot(print.DataSet, print.Member, print.ReportClass, [new ReportDataTable(print.Member, columns, rows)]);
        var session = await host.Create(context.UserId, context.Bank.CompanyId, context.Company, "layout", Convert.ToHexString(SHA256.HashData(layout)), layout.Length == 0 ? BlankLayout : layout, null, ct, input.LayoutId, data, input.Filter, input.Filter!.Mode, erp: true);
        // The URL points at the session's Default.aspx under the accounting reports runtime route.
        return new { id = session.Id, url = "/api/accounting/reports/runtime/" + session.Id + "/Default.aspx", version = session.Version };
    }

    /// <summary>
    /// A blank A4 design at Dpi 100, 827 by 1169, with 50-high top and bottom margins, a 100-high
    /// detail band and no controls.
    /// </summary>
    static readonly byte[] BlankLayout = System.Text.Encoding.UTF8.GetBytes("<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"WebReport\" DisplayName=\"Yeni Tasarım\" Dpi=\"100\" PageWidth=\"827\" PageHeight=\"1169\" PaperKind=\"A4\" Version=\"24.1\">\r\n  <Bands><Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.TopMarginBand, DevExpress.XtraReports.v24.1\" Name=\"TopMargin\" HeightF=\"50\"/><Item2 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"100\"/><Item3 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1\" Name=\"BottomMargin\" HeightF=\"50\"/></Bands>\r\n</XtraReportsLayoutSerializer>");

    /// <summary>The session's draft (draft.repx, which the designer site saves), else the layout it opened with.</summary>
    internal static async Task<byte[]> ReportSessionLayout(WebReportDesignSession session, CancellationToken ct)
    {
        // A draft saved by the designer takes precedence over the layout the session opened with.
        var path = Path.Combine(session.Directory, "draft.repx");
        // Either file passes through ValidateLayout before it is used. If neither file exists,
        // ReadAllBytesAsync throws.
        return ReportLayoutService.ValidateLayout(await File.ReadAllBytesAsync(File.Exists(path) ? path : Path.Combine(session.Directory, "layout.repx"), ct));
    }

    /// <summary>The session must be an accounting designer (a layout session scoped to a report mode) of this user and company, and the user must still read its mode.</summary>
    internal async Task<WebReportDesignSession> ReportWorkspaceScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        // The kind and scope are checked first, so an unknown scope is refused as access denied
        // instead of reaching ReportMode's ArgumentException.
        if (session.Kind != "layout" || !ReportModes.ContainsKey(session.ReportScope ?? "")) throw new ErpAccessDeniedException();
        var context = await Context(ReportMode(session.ReportScope).Program, "Oku", ct);
        // The session must belong to the current user, company id and company code, checked after
        // the mode's read permission.
        if (session.UserId != context.UserId || session.CompanyId != context.Bank.CompanyId || session.Company != context.Company) throw new ErpAccessDeniedException();
        return session;
    }
}
