/*
 * Serves the HTTP endpoints for saved free reports and the SQL queries that feed them: listing,
 * reading, saving, deleting, running, XML export and import, and interactive designer or viewer
 * sessions. Each service method first gets the user's bank context through Demand, opens a company
 * connection and works through a FreeReportStore bound to that context. Running a report goes
 * through Data, which resolves the SQL and parameters and executes them. Designer sessions live in
 * WebReportDesignerHost as files in a session directory; RuntimeScope re-checks user, company and
 * an access stamp before each later call on them. Writes to a saved report run in a serializable
 * transaction that compares the session's stored version before saving and then pushes the new
 * version back to the host.
 */
using System.Data;
using IsolationLevel = System.Data.IsolationLevel;
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using Allevik.Platform.Shared;
using System.Threading.RateLimiting;
using ExcelDataReader;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Allevik.Platform.Server;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
/// <summary>
/// Keeps no state of its own beyond the injected services, so each call opens and disposes its own
/// connection.
/// </summary>
internal sealed class FreeReportService(
    FormMenu menu,
    ErpIdentityService identities,
    AccountingAuditService authorization,
    ErpDatabaseSettings settings,
    ILogger<FreeReportService> logger,
    IReportRenderer renderer)
{
    /// <summary>
    /// Builds a new store per connection, bound to the caller's context and the configured command
    /// timeout.
    /// </summary>
    private FreeReportStore Store(SqlConnection c, BankContext context) => new(c, context, settings.CommandTimeoutSeconds);

    /// <summary>
    /// Resolves access for the report or query program, chosen by the query flag. Plain reads
    /// ("Oku") rely on that access check alone. Any other operation must also pass the customer
    /// permission check for the active user, or the call is denied. The returned bool is the hidden
    /// flag that runs and runtime sessions pass on.
    /// </summary>
    private async Task<(BankContext, bool)> Demand(bool query, string operation, CancellationToken ct, bool requireAmounts = false)
    {
        var access = await authorization.Access(FreeReportStore.Program(query), ct, requireAmounts);
        if (operation != "Oku" && !await identities.CustomerPermission(menu.AktifKullanici, operation, ct, FreeReportStore.Program(query))) throw new ErpAccessDeniedException();
        return access;
    }

    /// <summary>
    /// Compares the scope token the client got when the screen loaded with the current one; a
    /// mismatch means the user or company session changed, and the call is refused with 409 before
    /// anything is written or run.
    /// </summary>
    private static void Scope(string scope, BankContext context)
    {
        if (scope != AccountingAuditService.Scope(context))
            throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
    }

    /// <summary>
    /// Reports the query options for the report editor together with whether the user may create or
    /// edit queries. The permission checks use the query program code even though access is
    /// demanded on the report program.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        var (context, _) = await Demand(false, "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c, context).QueryOptions(ct);
        return new
        {
            scope = AccountingAuditService.Scope(context),
            rows,
            canCreateQuery = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, FreeReportStore.Program(true)),
            canEditQuery = await identities.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, FreeReportStore.Program(true))
        };
    }

    /// <summary>
    /// Returns only the parameters of the report's query whose stored value is the literal "INDX";
    /// those are the ones the user must fill in, because Data rejects a run that still has an
    /// "INDX" value.
    /// </summary>
    internal async Task<object> Parameters(int id, CancellationToken ct)
    {
        var (context, _) = await Demand(false, "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, context);
        var report = await store.Read(false, id, null, ct);
        var query = await store.Read(true, Convert.ToInt32(report.Header["SorguId"]), null, ct);
        return new
        {
            scope = AccountingAuditService.Scope(context),
            rows = query.Parameters.Where(p => p.GetValueOrDefault("Deger") as string == "INDX").Select(p => new { name = p["Name"], caption = p["Caption"], type = p["Type"] })
        };
    }

    /// <summary>
    /// In demo mode, returns an empty list with every permission flag false, without a permission
    /// check or a database call.
    /// </summary>
    internal async Task<object> List(bool query, CancellationToken ct)
    {
        if (authorization.Demo) return new { scope = "demo", demo = true, rows = Array.Empty<object>(), canCreateQuery = false, canEditQuery = false, canDeleteQuery = false };
        var (context, _) = await Demand(query, "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var actor = menu.AktifKullanici;
        // The create, edit and delete flags use the program of the listed kind, while canOpenQuery
        // always checks the query program.
        var code = FreeReportStore.Program(query);
        return new
        {
            scope = AccountingAuditService.Scope(context),
            rows = await Store(c, context).List(query, ct),
            canCreate = await identities.CustomerPermission(actor, "Ekle", ct, code),
            canEdit = await identities.CustomerPermission(actor, "Duzenle", ct, code),
            canDelete = await identities.CustomerPermission(actor, "Cikar", ct, code),
            canOpenQuery = await identities.CustomerPermission(actor, "Oku", ct, FreeReportStore.Program(true))
        };
    }

    /// <summary>
    /// The revision token handed back is the record version, which later save calls compare
    /// against.
    /// </summary>
    internal async Task<object> Detail(bool query, int id, CancellationToken ct)
    {
        var (context, _) = await Demand(query, "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = await Store(c, context).Read(query, id, null, ct);
        // For reports, binary columns are dropped except "Simge", so design blobs are not sent.
        // For example, a header holding "Adi", "Simge" and a byte[] "RaporDizayni" comes back with
        // only "Adi" and "Simge". Query headers are returned whole.
        var values = query ? row.Header : row.Header.Where(p => p.Value is not byte[] || p.Key == "Simge").ToDictionary(p => p.Key, p => p.Value);
        return new { scope = AccountingAuditService.Scope(context), row = values, relatedReports = row.Parameters, revisionToken = row.Version };
    }

    internal async Task<object> Change(bool query, FreeReportChange input, bool delete, CancellationToken ct)
    {
        // Picks the operation from the request: delete needs "Cikar", a positive Id needs
        // "Duzenle", and Id 0 (a new record) needs "Ekle".
        var (context, _) = await Demand(query, delete ? "Cikar" : input.Id > 0 ? "Duzenle" : "Ekle", ct);
        Scope(input.Scope, context);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { id = await Store(c, context).Change(query, input, delete, ct) };
    }

    /// <summary>
    /// Previewing a query runs SQL sent by the client, so it needs add or edit rights on queries;
    /// running a saved report needs only read rights. Both pass requireAmounts as true.
    /// </summary>
    internal async Task<object> Run(bool query, FreeReportRun input, CancellationToken ct)
    {
        var (context, hidden) = await Demand(query, query ? input.Id > 0 ? "Duzenle" : "Ekle" : "Oku", ct, true);
        Scope(input.Scope, context);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var (result, report) = await Data(c, context, hidden, query, input, ct);
        // The log text is "önizleme" for a query preview and "çalıştırma" for a report run.
        logger.LogInformation("Web App | Serbest rapor {Operation} | Kullanıcı {UserId} | Şirket {CompanyId} | Kayıt {RecordId}", query ? "önizleme" : "çalıştırma", context.UserId, context.CompanyId, input.Id);
        return new
        {
            columns = result.Columns.Select(column => column with { Title = DashboardXmlPolicy.Caption(column.Title) }),
            rows = AccountingAuditService.Wire(result.Rows),
            report
        };
    }

    /// <summary>
    /// Resolves what to execute. A query preview uses the draft SQL and parameters from the
    /// request. A report run uses the report's linked query: its SQL text from "Sorgu" and its
    /// stored parameters. The report header is returned only on the report path.
    /// </summary>
    private async Task<(ExcelQueryResult Result, Dictionary<string, object>? Report)> Data(SqlConnection c, BankContext context, bool hidden, bool query, FreeReportRun input, CancellationToken ct)
    {
        var store = Store(c, context);
        Dictionary<string, object>? report = null;
        string? sql;
        ExcelFunctionParameter[] parameters;
        if (query)
        {
            // The value read is discarded; what runs is the client's draft, not the saved query
            // text.
            if (input.Id > 0) await store.Read(true, input.Id, null, ct);
            var draft = input.Draft ?? throw new ArgumentException("Sorgu bilgileri eksik.");
            sql = draft.Sql;
            parameters = draft.Parameters ?? [];
        }
        else
        {
            var saved = await store.Read(false, input.Id, null, ct);
            report = saved.Header;
            // A report without a linked query cannot run; it gets a 400 before any SQL is
            // executed.
            if (report["SorguId"] is null) throw new CardRuleException("Rapor verisi seçilmemiş.", 400);
            var source = await store.Read(true, Convert.ToInt32(report["SorguId"]), null, ct);
            sql = source.Header["Sorgu"] as string;
            parameters = FreeReportStore.Parameters(source.Parameters);
        }
        // Overlays the user's values by parameter name. For example, a parameter named "Kod" whose
        // stored value is "INDX", with Values holding "Kod" set to "A1", runs with "A1". A
        // parameter missing from Values keeps its stored value, so an unfilled "INDX" reaches the
        // check below. A parameter with a null name is looked up under "".
        parameters = parameters.Select(p => input.Values?.TryGetValue(p.Name ?? "", out var value) == true ? p with { Deger = value } : p).ToArray();
        if (parameters.Any(p => p.Deger == "INDX")) throw new CardRuleException("İndex parametresi için değer girin.", 400);
        // Execution receives the company, the access restrictions, the timeout and the hidden
        // flag, so row-level limits are applied by the query runner rather than here.
        var result = await ExcelFunctionQuery.Run(c, context.Company, context.Access, settings.CommandTimeoutSeconds, sql, parameters, query, hidden, ct);
        // Binary design fields are stripped from the report header before it is returned to
        // callers.
        if (report is not null) report = report.Where(p => p.Value is not byte[]).ToDictionary(p => p.Key, p => p.Value);
        return (result, report);
    }

    /// <summary>
    /// Registers the routes. The loop registers the same six routes twice: "/reports" with kind
    /// false and "/queries" with kind true. Each lambda captures its own iteration's kind.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // Runtime routes carry a designer session id, not a report id; the service resolves and
        // re-authorizes the session on each call.
        app.MapPost("/api/free-reports/runtime", async (FreeReportRuntimeOpen input, FreeReportService s, WebReportDesignerHost host, CancellationToken ct) => await AccountingAuditService.Result(() => s.OpenRuntime(input, host, ct)));
        app.MapPost("/api/free-reports/runtime/filter", async (FreeReportRuntimeSave input, FreeReportService s, WebReportDesignerHost host, CancellationToken ct) =>
            await AccountingAuditService.Result(() => s.ApplyFilter(input.SessionId, host, ct)));
        app.MapPost("/api/free-reports/runtime/save", async (FreeReportRuntimeSave input, FreeReportService s, WebReportDesignerHost host, CancellationToken ct) => await AccountingAuditService.Result(() => s.SaveRuntime(input.SessionId, host, ct)));
        app.MapPost("/api/free-reports/runtime/upload", async (FreeReportRuntimeUpload input, FreeReportService s, WebReportDesignerHost host, CancellationToken ct) => await AccountingAuditService.Result(() => s.UploadRuntime(input, host, ct)));
        // The PDF is served inline so the browser can show it in a frame.
        app.MapGet("/api/free-reports/runtime/{id:guid}/pdf", async (Guid id, HttpResponse response, FreeReportService s, WebReportDesignerHost host, CancellationToken ct) =>
            await FileResult(() => s.Pdf(id, host, ct), "rapor.pdf", "application/pdf", inline: true, response));
        app.MapGet("/api/free-reports/options", async (FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Options(ct)));
        app.MapGet("/api/free-reports/reports/{id:int}/parameters", async (int id, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Parameters(id, ct)));
        foreach (var kind in new[] { false, true })
        {
            var r = "/api/free-reports" + (kind ? "/queries" : "/reports");
            app.MapGet(r, async (FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.List(kind, ct)));
            app.MapGet(r + "/{id:int}", async (int id, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Detail(kind, id, ct)));
            app.MapPost(r + "/save", async (FreeReportChange input, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Change(kind, input, false, ct)));
            app.MapPost(r + "/delete", async (FreeReportChange input, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Change(kind, input, true, ct)));
            app.MapPost(r + "/run", async (FreeReportRun input, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Run(kind, input, ct)));
            app.MapPost(r + "/import", async (FreeReportImport input, FreeReportService s, CancellationToken ct) => await AccountingAuditService.Result(() => s.Import(kind, input, ct)));
            // The download name follows part first, then kind. For example, part "queries" gives
            // SerbestRaporSorgulari.xml, while no part on the queries route gives sorgular.xml.
            app.MapGet(r + "/export", async (string? part, FreeReportService s, CancellationToken ct) => await FileResult(() => s.Export(kind, ct, part), part == "queries" ? "SerbestRaporSorgulari.xml" : part == "reports" ? "SerbestRaporlar.xml" : kind ? "sorgular.xml" : "rapor-paketi.xml"));
        }
    }
    /// <summary>
    /// Runs the action inside AccountingAuditService.Result, so failures come back in that
    /// wrapper's error shape. On success the captured file result is returned instead of the
    /// wrapper's own value.
    /// </summary>
    private static async Task<IResult> FileResult(Func<Task<byte[]>> action, string name, string contentType = "application/xml", bool inline = false, HttpResponse? response = null)
    {
        IResult? file = null;
        var result = await AccountingAuditService.Result(async () =>
        {
            var bytes = await action();
            // An inline PDF gets a restrictive content security policy that allows framing only by
            // the same origin.
            if (inline && contentType == "application/pdf" && response is not null) response.Headers.ContentSecurityPolicy = "default-src 'none'; frame-ancestors 'self'";
            // A null download name lets the browser display the file instead of saving it.
            file = Results.File(bytes, contentType, inline ? null : name);
            return true;
        });
        return file ?? result;
    }
    /// <summary>
    /// Hashes the user's access restrictions plus the hidden flag into a hex SHA-256 stamp. Lists
    /// are sorted ordinally first, so codes given as ["B","A"] and ["A","B"] produce the same
    /// stamp. The stamp is stored in each runtime session and compared in RuntimeScope, so a
    /// session opened under different restrictions is refused.
    /// </summary>
    private static string AccessStamp(BankContext context, bool hidden) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
    {
        context.Access.Unrestricted,
        Codes = context.Access.Codes.OrderBy(x => x, StringComparer.Ordinal),
        Departments = context.Access.Departments.OrderBy(x => x, StringComparer.Ordinal),
        HiddenTypes = context.Access.HiddenTypes.OrderBy(x => x),
        Hidden = hidden
    })));
    /// <summary>
    /// Maps a report type to the column that holds its design bytes. For example, 2 gives
    /// RaporPivotDesing. Any type outside 0 to 4 throws.
    /// </summary>
    private static string DesignField(int type) => type switch
    {
        0 => "RaporDizayni",
        1 => "RaporListeDesing",
        2 => "RaporPivotDesing",
        3 => "RaporDashBoardDizayni",
        4 => "RaporExcelDizayni",
        _ => throw new ArgumentException("Rapor türü desteklenmiyor.")
    };
    /// <summary>
    /// Turns a query result into a one-table dataset for the report engine. Titles must be unique
    /// ignoring case, so "Tutar" and "tutar" are rejected. An explicit DataType wins; otherwise
    /// Kind maps number, date and bool, and any other kind becomes string. Each row becomes a
    /// dictionary keyed by title, matched by column position.
    /// </summary>
    private static ReportDataSnapshot Snapshot(ExcelQueryResult result)
    {
        var names = result.Columns.Select(c => c.Title).ToArray();
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length)
            throw new CardRuleException("Rapor sütun adları benzersiz olmalı. Sorguya sütun takma adları ekleyin.", 400);
        return new ReportDataSnapshot("NewDataSet", "Table1", "XtraReportBosSerbestRapor", [new ReportDataTable("Table1", result.Columns.Select((c, i) => new ReportDataColumn(names[i], c.DataType ?? c.Kind switch { "number" => "decimal", "date" => "dateTime", "bool" => "boolean", _ => "string" })).ToArray(), result.Rows.Select(r => names.Select((n, i) => (n, r[i])).ToDictionary(p => p.n, p => p.Item2)).ToList())]);
    }

    /// <summary>
    /// Opens a viewer, designer or filter session for a saved report. Editable sessions need
    /// "Duzenle" rights. The report's data is run now and frozen into the session snapshot, so the
    /// session shows the data as of opening.
    /// </summary>
    internal async Task<object> OpenRuntime(FreeReportRuntimeOpen input, WebReportDesignerHost host, CancellationToken ct)
    {
        var (context, hidden) = await Demand(false, input.Editable ? "Duzenle" : "Oku", ct, true);
        Scope(input.Scope, context);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var saved = await Store(c, context).Read(false, input.Id, null, ct);
        if (saved.Header["RaporTipi"] is null) throw new CardRuleException("Rapor türü tanımlanmamış. Raporu düzenleyip tür seçin.", 400);
        var type = Convert.ToInt32(saved.Header["RaporTipi"]);
        var field = DesignField(type);
        // For example, a report named "Stok" of type 2 gets the title "Stok (Pivot)"; a type
        // outside 0 to 4 never reaches this line because DesignField already threw.
        var title = Convert.ToString(saved.Header["Adi"])! + " (" + type switch { 0 => "Matbu", 1 => "Liste", 2 => "Pivot", 3 => "Dashboard", 4 => "Excel Mail Merge", _ => "Rapor" } + ")";
        var bytes = saved.Header[field] as byte[] ?? [];
        var (result, _) = await Data(c, context, hidden, false, new FreeReportRun(input.Scope, input.Id, null, input.Values), ct);
        var data = Snapshot(result);
        // A type 0 report with no stored layout starts from a blank A4 layout with top margin,
        // detail and bottom margin bands. An existing type 0 layout is normalized by the renderer
        // first.
        if (type == 0 && bytes.Length == 0) bytes = Encoding.UTF8.GetBytes("<XtraReportsLayoutSerializer SerializerVersion=\"24.1.6.0\" Ref=\"1\" ControlType=\"DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1\" Name=\"WebReport\" DisplayName=\"Yeni Tasarım\" Dpi=\"100\" PageWidth=\"827\" PageHeight=\"1169\" PaperKind=\"A4\" Version=\"24.1\">\r\n  <Bands><Item1 Ref=\"2\" ControlType=\"DevExpress.XtraReports.UI.TopMarginBand, DevExpress.XtraReports.v24.1\" Name=\"TopMargin\" HeightF=\"50\"/><Item2 Ref=\"3\" ControlType=\"DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1\" Name=\"Detail\" HeightF=\"100\"/><Item3 Ref=\"4\" ControlType=\"DevExpress.XtraReports.UI.BottomMarginBand, DevExpress.XtraReports.v24.1\" Name=\"BottomMargin\" HeightF=\"50\"/></Bands>\r\n</XtraReportsLayoutSerializer>");
        else if (type == 0) bytes = await renderer.NormalizeLayout(bytes, ct);
        // Only a type 0 report opened without the filter gets the "layout" session kind. The saved
        // version is kept for the concurrency check in SaveRuntime and ApplyFilter, and the
        // metadata holds the access stamp that RuntimeScope checks.
        var session = await host.Create(context.UserId, context.CompanyId, context.Company, type == 0 && !input.Filter ? "layout" : "free-workspace", saved.Version, bytes,
            new Dictionary<string, object?> { ["freeReport"] = true, ["filterOnly"] = input.Filter, ["filterString"] = saved.Header.GetValueOrDefault("FilterString"), ["type"] = type, ["name"] = title, ["editable"] = input.Editable, ["access"] = AccessStamp(context, hidden) }, ct, input.Id, data, null, "free-report:" + type);
        return new
        {
            sessionId = session.Id,
            url = !input.Filter && type == 0 && !input.Editable ? $"/api/free-reports/runtime/{session.Id}/pdf" : $"/api/report-designer/{session.Id}/" + (type == 0 && !input.Filter ? "Default.aspx" : "FreeReport.aspx"),
            name = title,
            editable = input.Editable
        };
    }

    /// <summary>
    /// Runs under the host's save lock for this session. It saves the filter criteria chosen in a
    /// filter session and opens a new read-only session that holds only the selected rows. Only
    /// sessions created with filterOnly set may call it.
    /// </summary>
    internal Task<object> ApplyFilter(Guid id, WebReportDesignerHost host, CancellationToken ct) => host.WithLayoutSaveLock(id, async () =>
    {
        var session = await RuntimeScope(id, host, ct);
        using var info = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "snapshot.json"), ct));
        if (!info.RootElement.TryGetProperty("filterOnly", out var filterOnly) || !filterOnly.GetBoolean()) throw new ErpAccessDeniedException();
        var selectionPath = Path.Combine(session.Directory, "free-filter-selection.json");
        if (!File.Exists(selectionPath)) throw new CardRuleException("Önce filtre koşulunu uygulayın.", 400);
        using var selection = JsonDocument.Parse(await File.ReadAllBytesAsync(selectionPath, ct));
        var criteria = selection.RootElement.GetProperty("criteria").GetString() ?? "";
        var data = JsonSerializer.Deserialize<ReportDataSnapshot>(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "report-data.json"), ct), ErpDecimalJson.Report) ?? throw new CardRuleException("Rapor verisi okunamadı.", 400);
        var table = data.Tables.Single();
        var indices = selection.RootElement.GetProperty("indices").EnumerateArray().Select(v => v.GetInt32()).ToArray();
        // Indices must be in range and unique. For example, with 3 rows, [2,0] is accepted and
        // keeps rows 2 then 0 in that order, while [3] or [1,1] is rejected.
        if (indices.Any(i => i < 0 || i >= table.Rows.Count) || indices.Distinct().Count() != indices.Length) throw new CardRuleException("Filtre sonucu geçersiz.", 400);
        var filtered = data with { Tables = [table with { Rows = indices.Select(i => table.Rows[i]).ToArray() }] };
        // RuntimeScope returns only the session, so the context and hidden flag are fetched again
        // for the store and the new session's access stamp.
        var (context, hidden) = await Demand(false, "Oku", ct, true);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using (var tx = (SqlTransaction) await c.BeginTransactionAsync(IsolationLevel.Serializable, ct))
        {
            var store = Store(c, context);
            var saved = await store.Read(false, session.LayoutId, tx, ct);
            // Optimistic concurrency: if the report row changed since the session was opened, the
            // save is refused with 409 and the transaction is disposed without commit.
            if (saved.Version != session.Version) throw new CardRuleException("Rapor başka bir işlemde değişti. Yeniden açın.", 409);
            await store.SaveRow(false, session.LayoutId, new() { ["FilterString"] = criteria }, tx, ct);
            await ErpBusinessLog.Write(c, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, 24, 401, session.LayoutId,
                "Serbest rapor ara filtresi kaydedildi", false, ct: ct);
            // Re-reads the version inside the transaction, so the host's session version matches
            // the row as just written, which later version checks compare against.
            var version = (await store.Read(false, session.LayoutId, tx, ct)).Version;
            await tx.CommitAsync(ct);
            host.UpdateVersion(id, version);
            // Refreshes the session so the new filtered session below is created with the updated
            // version.
            session = host.Session(id);
        }
        var type = info.RootElement.GetProperty("type").GetInt32();
        var filteredSession = await host.Create(session.UserId, session.CompanyId, session.Company,
            type == 0 ? "layout" : "free-workspace", session.Version, await File.ReadAllBytesAsync(Path.Combine(session.Directory, "layout.repx"), ct),
            new() { ["freeReport"] = true, ["type"] = type, ["name"] = info.RootElement.GetProperty("name").GetString(), ["editable"] = false, ["access"] = AccessStamp(context, hidden) },
            ct, session.LayoutId, filtered, null, session.ReportScope);
        return new { sessionId = filteredSession.Id, url = type == 0 ? $"/api/free-reports/runtime/{filteredSession.Id}/pdf" : $"/api/report-designer/{filteredSession.Id}/FreeReport.aspx" };
    }, ct);

    /// <summary>
    /// Renders PDFs only for type 0 report sessions, from the session's layout.repx and its frozen
    /// report data.
    /// </summary>
    internal async Task<byte[]> Pdf(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = await RuntimeScope(id, host, ct);
        if (session.ReportScope != "free-report:0") throw new ErpAccessDeniedException();
        var data = JsonSerializer.Deserialize<ReportDataSnapshot>(
            await File.ReadAllBytesAsync(Path.Combine(session.Directory, "report-data.json"), ct),
            ErpDecimalJson.Report) ?? throw new CardRuleException("Rapor verisi okunamadı.", 400);
        return await renderer.Render(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "layout.repx"), ct), data, "pdf", 1, ct);
    }

    /// <summary>
    /// Runs under the host's save lock. It stores an uploaded design into the session directory as
    /// a draft; SaveRuntime later writes it to the database. Only editable sessions may upload.
    /// </summary>
    internal Task<object> UploadRuntime(FreeReportRuntimeUpload input, WebReportDesignerHost host, CancellationToken ct) => host.WithLayoutSaveLock(input.SessionId, async () =>
    {
        var session = await RuntimeScope(input.SessionId, host, ct);
        using var info = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "snapshot.json"), ct));
        if (!info.RootElement.GetProperty("editable").GetBoolean()) throw new ErpAccessDeniedException();
        // Rejects missing content, empty content and anything over 15,000,000 bytes.
        if (input.Content is not { Length: > 0 and <= 15_000_000 }) throw new ArgumentException("Tasarım dosyası boş veya 15 MB sınırını aşıyor.");
        var type = info.RootElement.GetProperty("type").GetInt32();
        var bytes = input.Content;
        if (type == 0)
        {
            // A type 0 layout is normalized by the renderer and then validated; type 4 workbooks
            // are prepared by the renderer. Types 1 to 3 are checked as XML below.
            bytes = ReportLayoutService.ValidateLayout(await renderer.NormalizeLayout(bytes, ct));
        }
        else if (type == 4)
        {
            bytes = await renderer.PrepareWorkbook(bytes, ct);
        }
        else
        {
            if (bytes.Length > 5_000_000) throw new ArgumentException("XML tasarım dosyası 5 MB sınırını aşıyor.");
            try
            {
                using var stream = new MemoryStream(bytes);
                // DTDs are prohibited, no resolver is set and the document size is capped, so the
                // XML cannot pull in external content or grow without bound.
                using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 5_000_000 });
                var xml = XDocument.Load(reader);
                if (xml.Root?.Name.LocalName != (type == 3 ? "Dashboard" : "XtraSerializer")) throw new ArgumentException("Seçili rapor türü için tasarım dosyası geçersiz.");
                var application = (string?)xml.Root.Attribute("application");
                // && binds tighter than ||, so this is two separate checks: list designs need a
                // View or GridView application, and pivot designs need one of the pivot
                // application names. Dashboards skip this check.
                if (type == 1 && application is not ("View" or "GridView") || type == 2 && application is not ("PivotGrid" or "PivotGridControl" or "ASPxPivotGrid"))
                    throw new ArgumentException("Tasarım dosyası seçili liste/pivot türüne ait değil.");
                // Every data source in a dashboard must be an ObjectDataSource named "Default
                // Datasource", the only source the session supplies.
                if (type == 3 && xml.Root.Elements("DataSources").Elements().Any(s => s.Name.LocalName != "ObjectDataSource" || (string?)s.Attribute("Name") != "Default Datasource"))
                    throw new ArgumentException("Dashboard bağlı rapor sorgusunun Default Datasource kaynağını kullanmalıdır.");
            }
            catch (XmlException) { throw new ArgumentException("Tasarım XML biçimi geçersiz."); }
        }
        // Writes to a temporary file and then moves it over the target, so readers never see a
        // half-written draft.
        var target = Path.Combine(session.Directory, type == 0 ? "draft.repx" : "free-draft.bin");
        var temporary = target + ".upload";
        await File.WriteAllBytesAsync(temporary, bytes, ct);
        File.Move(temporary, target, true);
        // Each workbook upload writes a fresh revision token file next to the draft.
        if (type == 4) await File.WriteAllTextAsync(Path.Combine(session.Directory, "free-upload-revision.txt"), Guid.NewGuid().ToString("N"), ct);
        return new { success = true };
    }, ct);

    /// <summary>
    /// Re-authorizes a runtime session on every call. The session must have a free-report scope.
    /// The rights demanded follow the session's editable flag. The session's user, company and
    /// access stamp must match the current ones, and the linked report is read again. It returns
    /// the session unchanged.
    /// </summary>
    internal async Task<WebReportDesignSession> RuntimeScope(Guid id, WebReportDesignerHost host, CancellationToken ct)
    {
        var session = host.Session(id);
        if (session.ReportScope?.StartsWith("free-report:", StringComparison.Ordinal) != true) throw new ErpAccessDeniedException();
        using var snapshot = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "snapshot.json"), ct));
        var (context, hidden) = await Demand(false, snapshot.RootElement.GetProperty("editable").GetBoolean() ? "Duzenle" : "Oku", ct, true);
        if (session.UserId != context.UserId || session.CompanyId != context.CompanyId || session.Company != context.Company ||
            snapshot.RootElement.GetProperty("access").GetString() != AccessStamp(context, hidden))
            throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The value read is discarded; the read is made after the identity checks and before the
        // session is returned.
        await Store(c, context).Read(false, session.LayoutId, null, ct);
        return session;
    }

    /// <summary>
    /// Runs under the host's save lock. It writes the session's draft design into the report's
    /// design column for its type, inside a serializable transaction guarded by the version check.
    /// </summary>
    internal Task<object> SaveRuntime(Guid id, WebReportDesignerHost host, CancellationToken ct) => host.WithLayoutSaveLock(id, async () =>
    {
        var session = await RuntimeScope(id, host, ct);
        using var info = JsonDocument.Parse(await File.ReadAllBytesAsync(Path.Combine(session.Directory, "snapshot.json"), ct));
        if (!info.RootElement.GetProperty("editable").GetBoolean()) throw new ErpAccessDeniedException();
        var type = info.RootElement.GetProperty("type").GetInt32();
        var path = Path.Combine(session.Directory, type == 0 ? "draft.repx" : "free-draft.bin");
        // A type 0 session without an uploaded draft falls back to the working layout.repx. Other
        // types require free-draft.bin, or the call gets 409.
        if (type == 0 && !File.Exists(path)) path = Path.Combine(session.Directory, "layout.repx");
        if (!File.Exists(path)) throw new CardRuleException("Tasarımı önce çalışma alanında kaydedin.", 409);
        // Rejects empty files and files over 25,000,000 bytes before reading them into memory.
        if (new FileInfo(path).Length is 0 or > 25_000_000) throw new ArgumentException("Tasarım boyutu geçersiz.");
        var bytes = await File.ReadAllBytesAsync(path, ct);
        if (type == 0) bytes = ReportLayoutService.ValidateLayout(bytes);
        // Editing rights are demanded explicitly here, on top of the rights RuntimeScope checked
        // from the session's editable flag.
        var (context, _) = await Demand(false, "Duzenle", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var tx = (SqlTransaction) await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var store = Store(c, context);
        var current = await store.Read(false, session.LayoutId, tx, ct);
        if (current.Version != session.Version) throw new CardRuleException("Rapor başka bir işlemde değişti. Yeniden açın.", 409);
        await store.SaveRow(false, session.LayoutId, new() { [DesignField(type)] = bytes }, tx, ct);
        await ErpBusinessLog.Write(c, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, 24, 401, session.LayoutId, "Serbest rapor tasarımı kaydedildi", false, ct: ct);
        // The version is re-read after the write and pushed to the host, so a second save in the
        // same session passes the check above.
        var version = (await store.Read(false, session.LayoutId, tx, ct)).Version;
        await tx.CommitAsync(ct);
        host.UpdateVersion(id, version);
        return new { success = true };
    }, ct);

    /// <summary>
    /// Builds an XML export. part may only be null, "queries" or "reports", and a query export
    /// cannot ask for reports. A report export that includes queries also needs read rights on the
    /// query program.
    /// </summary>
    internal async Task<byte[]> Export(bool query, CancellationToken ct, string? part = null)
    {
        if (part is not (null or "queries" or "reports") || query && part == "reports") throw new ArgumentException("XML aktarım türü geçersiz.");
        if (!query && part != "reports") await Demand(true, "Oku", ct);
        var (context, _) = await Demand(query, "Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, context);
        var entries = new List<FreeReportXmlEntry>();
        var ids = new HashSet<int>();
        // A query export has no report entries and exports every query. A report export includes
        // only the queries its reports reference through SorguId.
        var items = query ? new List<Dictionary<string, object>>() : await store.List(false, ct);
        foreach (var item in items)
        {
            var id = Convert.ToInt32(item["Id"]);
            var detail = await store.Read(false, id, null, ct);
            if (detail.Header["SorguId"] is not null) ids.Add(Convert.ToInt32(detail.Header["SorguId"]));
            entries.Add(new(false, detail.Header.Where(p => FreeReportStore.ReportFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value), [], id));
        }
        foreach (var item in await store.List(true, ct))
        {
            var id = Convert.ToInt32(item["Id"]);
            if (!query && !ids.Contains(id)) continue;
            var detail = await store.Read(true, id, null, ct);
            var values = detail.Header.Where(p => FreeReportStore.QueryFields.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            // A query without a GuidName gets one derived from the first 16 bytes of a SHA-256
            // over company and id, so repeated exports of the same query give the same identifier.
            if (string.IsNullOrWhiteSpace(values.GetValueOrDefault("GuidName") as string))
                values["GuidName"] = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(context.Company + ":" + id)).AsSpan(0, 16)).ToString();
            entries.Add(new(true, values, FreeReportStore.Parameters(detail.Parameters), id));
            // Links reports to their query by GuidName for import. For example, if query 7 has
            // GuidName G, every report entry with SorguId 7 gets SorguGuidName G.
            foreach (var related in entries.Where(e => !e.Query && Convert.ToInt32(e.Values.GetValueOrDefault("SorguId")) == id)) related.Values["SorguGuidName"] = values["GuidName"];
        }
        return FreeReportXml.Write(entries, part);
    }

    /// <summary>
    /// Imports an XML package as new records in one serializable transaction, so a failure part way
    /// commits nothing. A report package that contains queries also needs add rights on the query
    /// program.
    /// </summary>
    internal async Task<object> Import(bool query, FreeReportImport input, CancellationToken ct)
    {
        var (context, _) = await Demand(query, "Ekle", ct);
        Scope(input.Scope, context);
        var entries = FreeReportXml.Read(input.Xml);
        if (query && entries.Any(e => !e.Query)) throw new ArgumentException("Sorgu listesine rapor paketi aktarılamaz.");
        if (!query && entries.Any(e => e.Query)) await Demand(true, "Ekle", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var tx = (SqlTransaction) await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var store = Store(c, context);
        var mapping = new Dictionary<int, int>();
        var guidMapping = new Dictionary<string, int>(StringComparer.Ordinal);
        // Sorting the flag descending saves every query before any report, so report links can be
        // resolved to the new query ids.
        foreach (var entry in entries.OrderByDescending(e => e.Query))
        {
            var values = new Dictionary<string, object?>(entry.Values);
            if (!entry.Query)
            {
                var oldQuery = Convert.ToInt32(values.GetValueOrDefault("SorguId"));
                var guidName = values.GetValueOrDefault("SorguGuidName") as string;
                // The query is resolved by GuidName from this import first, then by the old source
                // id, and otherwise by looking up the GuidName in the store. For example, a report
                // with SorguGuidName G, where query G was just saved as 31, gets SorguId 31.
                if (guidName is not null && guidMapping.TryGetValue(guidName, out var mappedGuid) ||
                    mapping.TryGetValue(oldQuery, out mappedGuid)) values["SorguId"] = mappedGuid;
                else values["SorguId"] = await store.QueryGuid(guidName, tx, ct);
                await store.Read(true, Convert.ToInt32(values["SorguId"]), tx, ct);
            }
            // Id 0 makes every entry a new row; existing records are never overwritten by an
            // import.
            var id = await store.SaveRow(entry.Query, 0, values, tx, ct);
            if (entry.Query)
            {
                await store.SaveParameters(id, entry.Parameters, tx, ct);
                mapping[entry.SourceId] = id;
                if (values.GetValueOrDefault("GuidName") is string guid && guid != "")
                    guidMapping[guid] = id;
            }
            await ErpBusinessLog.Write(c, tx, settings.CommandTimeoutSeconds, context.Company, context.UserId, context.UserName, 24, entry.Query ? 402 : 401, id, "Serbest rapor XML içeri aktarıldı", true, ct);
        }
        await tx.CommitAsync(ct);
        // The count is the number of entries read from the XML, queries and reports together.
        return new { imported = entries.Length };
    }
}
