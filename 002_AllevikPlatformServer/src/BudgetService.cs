/*
 * Serves the budget screens over HTTP: Map registers minimal-API routes, and each route runs a
 * BudgetService method through Result and Execute, which turn known exceptions into HTTP status
 * codes. Nearly every service method first calls Access to check the company and program rights
 * and build a BudgetContext. It then opens a SirketBaglantisiOlustur connection and hands the work
 * to a BudgetStore built on that connection and context. The Demo flag short-circuits the console
 * and list endpoints with empty payloads, while Access itself rejects demo mode with 409. Several
 * read paths run in one serializable transaction so the header, lines and version they return come
 * from the same snapshot.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class BudgetService
{
    /// <summary>
    /// Supplies the active user, company number and id, both connection factories and YukleAsync;
    /// every method reads it, so it holds per-request state.
    /// </summary>
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly IConfiguration config;

    /// <summary>
    /// In demo all three flags come back true without touching the database. Otherwise Access must
    /// pass for read on 34-2-007; Kayit is then true for admins or when the user's
    /// AnaKonsolRaporAcik column is true, and Ciktı is always false.
    /// </summary>
    internal async Task<object> ConsoleOptions(CancellationToken ct)
    {
        if (Demo) return new
        {
            Erisim = true,
            Kayit = true,
            Ciktı = true
        };
        await Access("34-2-007", "Oku", ct);
        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Single requires exactly one Kullanicilar row for the active user id.
        var row = (await SqlRowReader.Read(c, null,
             "SELECT AnaKonsolRaporAcik FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds,
            ct, ("@id", menu.AktifKullanici!.Id))).Single();
        return new
        {
            Erisim = true,
            Kayit = menu.AktifKullanici!.Admin || row.GetValueOrDefault("AnaKonsolRaporAcik") is true,
            Ciktı = false
        };
    }

    internal async Task<object> ConsoleReport(BudgetConsoleFilter filter, CancellationToken ct)
    {
        // Validation runs before the demo check, so a bad filter gets 400 even in demo. From must
        // be on or after 1 Jan 1753, the smallest SQL Server datetime; To's year may be at most
        // 9998. Only dates are compared, so From 5 Mar 18:00 with To 5 Mar 09:00 passes. Type must
        // be one of the three literals.
        if (filter.From < new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Unspecified) ||
            filter.To.Year > 9998 ||
            filter.From.Date > filter.To.Date ||
            filter.Type is not ("all" or "customer" or "product"))
            throw new ArgumentException("Hedef konsolu tarih veya tür filtresi geçersiz.");
        if (Demo) return new { Rows = Array.Empty<object>(), Demo = true, Scope = "Örnek ortam · Gerçek hedefler için şirket bağlantısı gereklidir." };
        var access = await Access("34-2-007", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c, access).ConsoleRows(filter, ct);
        // Access runs a second time after the rows are read, so the report is returned only if
        // that second check also succeeds; both scopes then go to OperationAuthorityScope.Demand.
        var final = await Access("34-2-007", "Oku", ct);
        OperationAuthorityScope.Demand(access.Scope, final.Scope);
        return new { Rows = rows, Demo = false, access.Scope };
    }

    public BudgetService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        this.config = config;
    }

    /// <summary>
    /// GetValue&lt;bool&gt; yields false when Platform:ForceDemo is absent, so demo then depends
    /// only on settings.Configured.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// For 34-1-002 only, a right on 1-1-14 is accepted instead. Example: no Ekle on 34-1-002 but
    /// Ekle on 1-1-14 gives true; for any other program only the direct right counts.
    /// </summary>
    private async Task<bool> Permission(string program, string operation, CancellationToken ct)
    {
        var ok = await identities.CustomerPermission(menu.AktifKullanici!, operation, ct, program);
        return ok || (program == "34-1-002" && await identities.CustomerPermission(menu.AktifKullanici!, operation, ct, "1-1-14"));
    }

    /// <summary>
    /// The checks run in order: demo gives 409, then the menu is loaded, the user must exist, the
    /// company must be usable, and both read and the requested right must hold. With operation
    /// "Oku" read is checked twice, and any failure throws ErpAccessDeniedException, which Execute
    /// maps to 403.
    /// </summary>
    internal async Task<BudgetContext> Access(string program, string operation, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Bütçe işlemleri için ERP bağlantısı ve şirket seçimi gereklidir.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) ||
            !await Permission(program, "Oku", ct) ||
            !await Permission(program, operation, ct)) throw new ErpAccessDeniedException();
        using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var row = (await SqlRowReader.Read(c, null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
            settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        // Every program except 34-1-002 is closed to a non-admin whose
        // DigerYetkiFiyatTutarsalAlanlarKapali flag is true.
        if (program != "34-1-002" && !user.Admin && row["DigerYetkiFiyatTutarsalAlanlarKapali"] is true)
            throw new ErpAccessDeniedException();
        // When 34-1-002 was reached only through the 1-1-14 fallback, the customer list is taken
        // under 1-1-14. In every other case it uses the requested program.
        var customerProgram = program == "34-1-002" &&
                              !await identities.CustomerPermission(user, "Oku", ct, program)
            ? "1-1-14" : program;
        // The last flag is true for admins or when GizliBelgeKullanimi is true; the store receives
        // it inside the context.
        return new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName,
            await identities.CustomersAsync(user, menu.SirketNo, ct, customerProgram),
            user.Admin || row["GizliBelgeKullanimi"] is true);
    }

    /// <summary>
    /// Each store works on the caller's connection; the caller opens it and disposes it with its
    /// using.
    /// </summary>
    internal BudgetStore Store(SqlConnection c, BudgetContext ctx) => new(c, ctx, settings.CommandTimeoutSeconds);

    internal async Task<object> List(string key, CancellationToken ct)
    {
        var mode = BudgetRules.Mode(key);
        // The demo payload reports every right as false, so the client offers no add, edit or
        // delete.
        if (Demo) return new { Demo = true, mode, Rows = Array.Empty<object>(), Rights = new { Ekle = false, Duzenle = false, Cikar = false }, Scope = "Örnek ortam · Gerçek bütçe kayıtları için şirket bağlantısı gereklidir." };
        var ctx = await Access(mode.Program, "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, ctx);
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // For the services key, DemandServiceScope runs inside the transaction before any rows are
        // read.
        if (key == "services") await store.DemandServiceScope(tx, ct);
        var items = await store.Rows(key, tx, ct);
        await tx.CommitAsync(ct);
        // Rights are queried after the commit, outside the transaction. Duzenle is always false
        // for groups whatever the user's rights.
        return new
        {
            Demo = false,
            mode,
            Rows = BudgetStore.Exact(items),
            Rights = new
            {
                Ekle = await Permission(mode.Program, "Ekle", ct),
                Duzenle = key != "groups" && await Permission(mode.Program, "Duzenle", ct),
                Cikar = await Permission(mode.Program, "Cikar", ct)
            }
        };
    }

    /// <summary>
    /// Open has no demo branch, so in demo Access throws and Execute returns 409. Id 0 stands for a
    /// new record: empty values, an empty version and no lines.
    /// </summary>
    internal async Task<object> Open(string key, int id, CancellationToken ct)
    {
        var mode = BudgetRules.Mode(key);
        var ctx = await Access(mode.Program, "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = Store(c, ctx);
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var values = id == 0
            ? new Dictionary<string, string>()
            : CardRecordValues.Text(await store.Row(key, id, tx, ct));
        // The whole result, lookups included, is built before the commit, so the version matches
        // the record and lines it is sent with.
        var result = new
        {
            DocumentId = id,
            ctx.Scope,
            Version = id == 0 ? "" : await store.RecordVersion(key, id, tx, ct),
            Record = values,
            Lines = id > 0 && BudgetRules.IsTarget(key)
                ? BudgetStore.Exact(key == "customer-targets"
                    ? await store.CustomerLines(id, tx, ct, true)
                    : await store.Lines(id, tx, ct))
                : Array.Empty<object>(),
            Groups = BudgetRules.IsTarget(key) ? await store.Rows("groups", tx, ct)
                : new List<Dictionary<string, object?>>(),
            Customers = key == "customer-targets" ? await store.CustomerChoices(tx, ct) : new List<Dictionary<string, object?>>(),
            Sellers = key == "targets" ? await store.Read(tx,
                "SELECT Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND Aktif=1 ORDER BY Kodu", ct) : new List<Dictionary<string, object?>>()
        };
        await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// The right is chosen from action and Id: "delete" needs Cikar, "save" with Id 0 needs Ekle,
    /// and anything else needs Duzenle. For example, "save" with Id 12 needs Duzenle.
    /// </summary>
    internal async Task<object> Command(string key, string action, BudgetCommand input, CancellationToken ct)
    {
        var mode = BudgetRules.Mode(key);
        var right = action == "delete" ? "Cikar" : action == "save" && input.Id == 0 ? "Ekle" : "Duzenle";
        var ctx = await Access(mode.Program, right, ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).Command(key, action, input, ct);
    }

    internal async Task<object> Movements(int id, CancellationToken ct)
    {
        var ctx = await Access("34-1-003", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).Movements(id, ct);
    }

    internal async Task<object> MovementCommand(string action, BudgetCommand input, CancellationToken ct)
    {
        // "free-delete" needs Cikar and "free-save" needs Ekle whatever the Id; every other action
        // needs Duzenle.
        var ctx = await Access("34-1-003", action == "free-delete" ? "Cikar" : action == "free-save" ? "Ekle" : "Duzenle", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).MovementCommand(action, input, ct);
    }

    internal async Task<object> Monthly(int year, CancellationToken ct)
    {
        var ctx = await Access("34-1-003", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).Monthly(year, ct);
    }

    internal async Task<object> SaveMonthly(BudgetCommand input, CancellationToken ct)
    {
        // Saving the monthly grid needs both Ekle and Duzenle; only the first context is passed to
        // the store.
        var ctx = await Access("34-1-003", "Ekle", ct);
        await Access("34-1-003", "Duzenle", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).SaveMonthly(input, ct);
    }

    /// <summary>
    /// The POST route passes a selection carrying scope, version and chosen ids; the GET route
    /// passes none and skips the version check.
    /// </summary>
    internal async Task<object> Statement(int id, DateOnly? from, DateOnly? to, bool vat, CancellationToken ct,
        BudgetStatementRequest? selection = null)
    {
        var ctx = await Access("34-1-003", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = Store(c, ctx);
        var header = await store.Row("services", id, tx, ct);
        var moves = await store.MovementRows(id, tx, ct);
        // The version is recomputed from the header and both movement lists read in this
        // transaction. A scope change or any movement change since the client loaded gives 409, so
        // the printout never mixes old and new data.
        if (selection is not null && (selection.Scope != ctx.Scope || selection.Version != BudgetStore.Version(new
        {
            header,
            documents = moves.documents,
            advances = moves.advances
        })))
            throw new CardRuleException("Bütçe hareketleri değişti. Hareketleri yenileyip çıktıyı yeniden alın.", 409);
        // Documents are keyed by "ID" and advances by "Id", so each list is filtered with its own
        // key.
        var docs = BudgetStatementRules.Select(moves.documents, "ID", selection?.DocumentIds);
        var free = BudgetStatementRules.Select(moves.advances, "Id", selection?.FreeIds);
        var items = BudgetStatementRules.Build(docs, free, from, to, vat);
        // Output ids are renumbered 1, 2, 3… in the order Build returns, overwriting any id
        // already there.
        for (var i = 0; i < items.Count; i++) items[i]["id"] = i + 1;
        await tx.CommitAsync(ct);
        return new
        {
            record = CardRecordValues.Text(header),
            items = BudgetStore.Exact(items)
        };
    }

    internal async Task<object> GroupLookup(BudgetLookupQuery query, CancellationToken ct)
    {
        var ctx = await Access("34-1-002", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, ctx).GroupLookup(query, ct);
    }

    internal static void Map(WebApplication app)
    {
        // Only the options and list routes set Cache-Control to no-store.
        app.MapGet("/api/budget-console/options", (BudgetService s, HttpResponse r, CancellationToken ct) =>
        {
            r.Headers.CacheControl = "no-store";
            return Result(() => s.ConsoleOptions(ct));
        });
        app.MapPost("/api/budget-console", (BudgetConsoleFilter input, BudgetService s, CancellationToken ct) =>
            Result(() => s.ConsoleReport(input, ct)));
        app.MapGet("/api/budget/{key}", (string key, BudgetService s, HttpResponse r, CancellationToken ct) =>
        {
            r.Headers.CacheControl = "no-store";
            return Result(() => s.List(key, ct));
        });
        app.MapGet("/api/budget/{key}/editor/{id:int}", (string key, int id, BudgetService s, CancellationToken ct) =>
            Result(() => s.Open(key, id, ct)));
        app.MapPost("/api/budget/{key}/command/{action}", (string key, string action, BudgetCommand input, BudgetService s, CancellationToken ct) =>
            Result(() => s.Command(key, action, input, ct)));
        app.MapGet("/api/budget-movements/{id:int}", (int id, BudgetService s, CancellationToken ct) =>
            Result(() => s.Movements(id, ct)));
        app.MapPost("/api/budget-movements/{action}", (string action, BudgetCommand input, BudgetService s, CancellationToken ct) =>
            Result(() => s.MovementCommand(action, input, ct)));
        app.MapGet("/api/budget-monthly/{year:int}", (int year, BudgetService s, CancellationToken ct) =>
            Result(() => s.Monthly(year, ct)));
        app.MapPost("/api/budget-monthly", (BudgetCommand input, BudgetService s, CancellationToken ct) =>
            Result(() => s.SaveMonthly(input, ct)));
        app.MapGet("/api/budget-groups/lookup", ([AsParameters] BudgetLookupQuery query, BudgetService s, CancellationToken ct) =>
            Result(() => s.GroupLookup(query, ct)));
        app.MapPost("/api/budget-statement/{id:int}", (int id, BudgetStatementRequest input, BudgetService s, CancellationToken ct) =>
            Result(() => s.Statement(id, input.From, input.To, input.Vat, ct, input)));
        // On GET, a missing vat query value is treated as false.
        app.MapGet("/api/budget-statement/{id:int}", (int id, DateOnly? from, DateOnly? to, bool? vat, BudgetService s, CancellationToken ct) =>
            Result(() => s.Statement(id, from, to, vat ?? false, ct)));
        app.MapGet("/api/budget/{key}/{id:int}/record-info", (string key, int id, int? page, string? search, BudgetService s, CancellationToken ct) =>
            Result(() => s.History(key, id, page ?? 1, search, 0, ct)));
        app.MapGet("/api/budget/{key}/{id:int}/record-info/{log:int}", (string key, int id, int log, BudgetService s, CancellationToken ct) =>
            Result(() => s.History(key, id, 1, null, log, ct)));
    }

    /// <summary>
    /// Any value the work returns is wrapped in 200 OK, and exceptions go through Execute.
    /// </summary>
    internal static Task<IResult> Result(Func<Task<object>> work) => Execute(async () =>
        Results.Ok(await work()));

    /// <summary>
    /// Exceptions map as follows: argument errors give 400; CardRuleException keeps its own status;
    /// access denied gives 403; missing company gives 409; overflow gives 400. SQL errors 207 and
    /// 208 (invalid column or object name) give 503 asking for a database update, and other SQL
    /// errors give 503 with their number. Any other exception propagates.
    /// </summary>
    internal static async Task<IResult> Execute(Func<Task<IResult>> work)
    {
        try { return await work(); }
        catch (ArgumentException ex) { return Results.BadRequest(new { Message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(detail: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Bütçe işlemi, şirket veya tutarsal alanlar için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
        catch (OverflowException) { return Results.BadRequest(new { Message = "Bütçe tutarı veya tarihi ERP sınırlarını aşıyor." }); }
        catch (SqlException ex) when (ex.Number is 207 or 208)
        { return Results.Problem(detail: "Veritabanı güncelleme çalıştırınız.", statusCode: 503); }
        catch (SqlException ex) { return Results.Problem(detail: $"Web App · Bütçe işlemi uygulanamadı (SQL {ex.Number}). Kayıt değişiklikleri geri alındı.", statusCode: 503); }
    }

    internal async Task<object> History(string key, int id, int page, string? search, int log, CancellationToken ct)
    {
        // Only these three keys have record history; any other key gives 400.
        if (key is not ("targets" or "customer-targets" or "services"))
            throw new ArgumentException("Bu bütçe formunda kayıt geçmişi komutu bulunmuyor.");
        var ctx = await Access(BudgetRules.Mode(key).Program, "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The header is read without a transaction, since History passes null.
        var header = await Store(c, ctx).Row(key, id, null, ct);
        if (key == "services")
        {
            // Services rows hold their audit values under other column names, so they are copied
            // into the names passed along in header to SqlDocumentHistory.Read.
            header["EkleyenKullaniciAdiSoyadi"] = header["Ekleyen"];
            header["EklemeZamani"] = header["EklemeTarihi"];
            header["DuzeltenKullaniciAdiSoyadi"] = header["Duzenleyen"];
            header["DuzeltmeZamani"] = header["DuzenlemeTarihi"];
        }
        // A positive log id returns that one entry's detail; otherwise a page of history is read.
        // Module 34 and type 1 are fixed for every key, and AuditPrefix separates them.
        if (log > 0)
            return await SqlDocumentHistory.Detail(c, ctx.Company, 34, 1, id, log, false, "",
                settings.CommandTimeoutSeconds, ct, null, BudgetStore.AuditPrefix(key));
        return await SqlDocumentHistory.Read(c, ctx.Company, 34, 1, id, page, search, header,
            settings.CommandTimeoutSeconds, ct, null, BudgetStore.AuditPrefix(key));
    }

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        // Only a module 34 request of type 1 or 2 for one document is accepted, with at least one
        // movement id and no customer, cash, material, department or project filters. Visibility
        // must be "all".
        var valid = input.Module == 34 && input.Type is 1 or 2 && input.DocumentId > 0 &&
                    input.BudgetMovementIds is { Length: > 0 } && input.CustomerId == 0 &&
                    input.CashIds is not { Length: > 0 } && input.MaterialIds is not { Length: > 0 } &&
                    input.Departments is not { Length: > 0 } && input.ProjectIds is not { Length: > 0 } &&
                    input.Visibility == "all";
        if (!valid) throw new ArgumentException("Bütçe hareket formu seçimi geçersiz.");
        var ctx = await Access("34-1-003", "Oku", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = Store(c, ctx);
        var header = await store.Row("services", input.DocumentId, tx, ct);
        var (docs, free) = await store.MovementRows(input.DocumentId, tx, ct);
        var type = input.Type == 1 ? "Belge" : "Serbest";
        // Type 1 prints document movements and type 2 prints free movements.
        var selected = input.Type == 1 ? docs : free;
        var details = selected.Where(r => input.BudgetMovementIds.Contains(Convert.ToInt32(r[input.Type == 1 ? "ID" : "Id"]))).ToArray();
        // Every requested id must match a row in this budget, or the request is denied. Duplicates
        // fail too: ids [5,5] match one row, so a length of 1 against 2 gives 403.
        if (details.Length != input.BudgetMovementIds.Length) throw new ErpAccessDeniedException();
        // Each row follows the Movements column list: code and name come from the header,
        // HareketTuru is the type label, Id comes from whichever key the source uses, and the
        // other columns come from the row or are null.
        var rows = details.Select(r => BudgetPrintColumns.Movements.ToDictionary(col => col.Name, col => (object?)(col.Name switch
        {
            "ButceKodu" => header["Kodu"], "ButceAdi" => header["Adi"], "HareketTuru" => type,
            "Id" => r[input.Type == 1 ? "ID" : "Id"], _ => r.GetValueOrDefault(col.Name)
        }))).ToArray();
        // The totals row sums Borc and Alacak over the printed rows through BudgetStore.N and
        // stamps the local print time.
        var totals = new Dictionary<string, object?>
        {
            ["ButceKodu"] = header["Kodu"], ["ButceAdi"] = header["Adi"], ["HareketTuru"] = type,
            ["KayitSayisi"] = rows.Length, ["ToplamBorc"] = rows.Sum(r => BudgetStore.N(r, "Borc")),
            ["ToplamAlacak"] = rows.Sum(r => BudgetStore.N(r, "Alacak")),
            ["YazdirmaTarihi"] = DateTime.Now
        };
        await tx.CommitAsync(ct);
        // The snapshot carries two tables: the movement rows and a single header row with the
        // totals.
        return new("ButceForm", "TabloHareketler", "XtraReportButceFormWeb", [
            new("TabloHareketler", BudgetPrintColumns.Movements, rows),
            new("TabloBaslik", BudgetPrintColumns.Header, [totals])
        ]);
    }
}
