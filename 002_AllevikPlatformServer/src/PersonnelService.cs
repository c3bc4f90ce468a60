/*
 * Every personnel request first checks the user, the company and a right on a personnel program,
 * then opens the company connection and hands a PersonnelStore to the action; Map binds the HTTP
 * routes, and Result turns the exceptions into status codes. Reads return a scope string made of
 * the user and company ids. Each save compares it again, so a card opened in one session cannot be
 * saved after the user or company changes. Print is a separate path. It checks the report filter,
 * reads one card with the company filter and returns it as a one-row report table.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The personnel card, entry and exit forms (module 18, types 7-9) of one personnel card, and the
/// personnel card screen (7-1-1) over PersonnelStore.
/// </summary>
internal sealed class PersonnelService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Each column name matches a key that Row fills, so the single row Print builds lines up with
    /// this table definition.
    /// </summary>
    internal static readonly ReportDataColumn[] Columns = [new("SicilNo", "string"), new("AdiSoyadi", "string"), new("TcKimlikNo", "string"), new("Bolum", "string"),
        new("Gorevi", "string"), new("GirisTarihi", "dateTime"), new("CikisTarihi", "dateTime")];

    internal static void Validate(ReportPrintFilter input)
    {
        // Only module 18 with type 7, 8 or 9, a positive DocumentId and no customer, cash,
        // material, project or department filter passes, and Visibility must be exactly "all". For
        // example, type 10 or a single entry in CashIds raises ArgumentException before any menu
        // or database call.
        if (input.Module != 18 || input.Type is not (7 or 8 or 9) || input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } ||
            input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.Visibility != "all")
            throw new ArgumentException("Personel formunda tek personel seçin; ek filtre kullanılamaz.");
    }

    /// <summary>The card's fields as the forms print them; the name is first name and surname.</summary>
    internal static Dictionary<string, object?> Row(Dictionary<string, object?> card) => new()
    {
        ["SicilNo"] = card.GetValueOrDefault("Kodu"),
        ["AdiSoyadi"] = $"{card.GetValueOrDefault("Adi")} {card.GetValueOrDefault("Soyad")}".Trim(),
        ["TcKimlikNo"] = card.GetValueOrDefault("TckNo"),
        ["Bolum"] = card.GetValueOrDefault("DepartmanKodu"),
        ["Gorevi"] = card.GetValueOrDefault("GorevKodu"),
        ["GirisTarihi"] = card.GetValueOrDefault("IseGirisTarihi"),
        ["CikisTarihi"] = card.GetValueOrDefault("IstenCikisTarihi")
    };

    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input, CancellationToken ct)
    {
        Validate(input);
        // The menu is loaded before AktifKullanici and SirketNo are read, because both are taken
        // from it.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // A personnel menu program, when given, is the one whose read right is checked.
        var program = input.PersonnelProgram ?? "7-1-1";
        // The company check comes first, and the read right is tested on the program chosen above,
        // so a caller can name another personnel program whose right it holds.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program))
            throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The company code is part of the WHERE clause, so a card of another company reads as
        // missing and gets the same access-denied answer as an unknown id.
        var card = (await SqlRowReader.Read(c, null, "SELECT * FROM dbo.Personel WHERE SirketKodu=@company AND PersonelId=@id", settings.CommandTimeoutSeconds, ct,
            ("@company", menu.SirketNo), ("@id", input.DocumentId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // After Validate only types 7, 8 and 9 arrive here; 8 and 9 pick the entry and exit
        // reports, and 7 falls to the default card report.
        var reportClass = input.Type switch { 8 => "XtraReportPersonnelEntryWeb", 9 => "XtraReportPersonnelExitWeb", _ => "XtraReportPersonnelCardWeb" };
        return new("PersonelReport", "Personel", reportClass, [new ReportDataTable("Personel", Columns, [Row(card)])]);
    }

    /// <summary>
    /// For user 12 in company 3 this gives "12:3". It relies on the menu already being loaded,
    /// which Access does before any action runs.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}";

    /// <summary>
    /// The user must use the company and hold the right on the personnel card program. Demo mode
    /// (no database, or Platform:ForceDemo) has no personnel records.
    /// </summary>
    private async Task<ErpIdentity> Access(string operation, CancellationToken ct)
    {
        // The demo check comes before the menu is loaded, so demo mode answers 409 without
        // touching either database.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda personel kayıtları kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // The right is always checked on the first entry of PersonnelRules.Programs, whatever
        // screen started the call.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, operation, ct, PersonnelRules.Programs[0])) throw new ErpAccessDeniedException();
        return user;
    }

    /// <summary>Runs the store on the company connection after the access check.</summary>
    private async Task<object> Run(string operation, Func<PersonnelStore, ErpIdentity, Task<object>> action, CancellationToken ct)
    {
        // Access runs before the connection is created, so a refused user never opens the company
        // database.
        var user = await Access(operation, ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The action is awaited inside the await-using scope, so the connection stays open until
        // the store work finishes and is disposed even when it throws.
        return await action(new PersonnelStore(c, menu.SirketNo!, settings.CommandTimeoutSeconds), user);
    }

    /// <summary>
    /// Compares the scope the client got from a read with the current session and rejects a
    /// mismatch with 409.
    /// </summary>
    private void Demand(string scope) { if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Kartı yeniden açın.", 409); }

    /// <summary>
    /// Users whose amount fields are closed (DigerYetkiFiyatTutarsalAlanlarKapali) get the list
    /// without salaries and balances.
    /// </summary>
    internal Task<object> List(CancellationToken ct) => Run("Oku", async (store, user) =>
    {
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // The flag comes from the system database's user row; if that row is missing the request
        // is refused rather than shown in full.
        var flags = (await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Admins always get the amounts. For anyone else the flag must be exactly boolean true to
        // hide them, so a null or DBNull value leaves them visible.
        return new { rows = await store.List(!user.Admin && flags.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true, ct), scope = Scope };
    }, ct);

    /// <summary>Id 0 gives the fields of a new card.</summary>
    internal Task<object> Card(int id, CancellationToken ct) => Run("Oku", async (store, _) =>
    {
        // With id 0 both card and family are empty, and the version is still computed from those
        // empty values, so a new card carries a token like any stored one.
        var card = id > 0 ? await store.Row(id, null, ct) : [];
        var family = id > 0 ? await store.Family(id, null, ct) : [];
        return new { id, scope = Scope, version = PersonnelStore.Version(card, family), card, family, fields = PersonnelRules.CardFields, familyFields = PersonnelStore.FamilyCatalog };
    }, ct);

    /// <summary>The values are parsed by the card's fields before the session is looked at.</summary>
    internal Task<object> Save(PersonnelSave input, CancellationToken ct)
    {
        // Parsing runs before Run, so a null Values or a badly typed field fails with 400 before
        // the access check or any database work.
        var values = PersonnelRules.Parse(PersonnelRules.CardFields, input.Values ?? throw new ArgumentException("Personel kartı geçersiz."));
        // The right asked for depends on the id: Duzenle for a stored card, Ekle for a new one.
        // Demand runs inside the action because Scope needs the menu that Access loads.
        return Run(input.Id > 0 ? "Duzenle" : "Ekle", async (store, user) => { Demand(input.Scope); return new { id = await store.Save(input, values, PersonnelRules.CardFields, user.Id, user.DisplayName, menu.BolumNo ?? "", ct) }; }, ct);
    }

    /// <summary>Deletes a card, or sets its approval.</summary>
    internal Task<object> Command(PersonnelCommand input, bool delete, CancellationToken ct)
        => Run(delete ? "Cikar" : "Duzenle", async (store, user) => { await store.Command(input, delete, user.Id, user.DisplayName, ct); return new { id = input.Id }; }, ct);

    /// <summary>
    /// Both document reads pass a null transaction; the store then reads without one.
    /// </summary>
    internal Task<object> Documents(int id, CancellationToken ct) => Run("Oku", async (store, _) => await store.Documents(id, null, ct), ct);
    internal Task<object> Document(int personnel, int id, CancellationToken ct) => Run("Oku", async (store, _) => await store.Document(personnel, id, null, ct), ct);

    /// <summary>
    /// Delete needs Cikar, a new document (Id 0) Ekle, and a description change Duzenle. The scope
    /// is checked before the store is called.
    /// </summary>
    internal Task<object> SaveDocument(PersonnelDocumentSave input, bool delete, CancellationToken ct)
        => Run(delete ? "Cikar" : input.Id == 0 ? "Ekle" : "Duzenle", async (store, user) => { Demand(input.Scope); await store.SaveDocument(input, delete, user.Id, user.DisplayName, ct); return new { saved = true }; }, ct);

    /// <summary>A card's movements, work, assets or attendance; id 0 reads every card's rows.</summary>
    internal Task<object> Rows(string kind, int id, DateTime? from, DateTime? until, CancellationToken ct) => kind is "movements" or "work" or "assets" or "attendance"
        ? Run("Oku", async (store, _) => kind switch
        {
            "movements" => await store.Movements(id, ct),
            "work" => await store.Work(id, ct),
            "assets" => await store.Assets(id, ct),
            _ => await store.Attendance(id, from, until, ct)
        }, ct)
        : throw new ArgumentException("Personel listesi geçersiz.");

    /// <summary>
    /// The period arrives already defaulted by the route, and the read runs without a transaction.
    /// </summary>
    internal Task<object> ContractRows(int id, string mode, int year, int month, CancellationToken ct)
        => Run("Oku", async (store, _) => await store.ContractRows(id, mode, year, month, null, ct), ct);

    /// <summary>
    /// Only the exact action "delete" asks for the Cikar right; any other action text is passed on
    /// to the store unchanged.
    /// </summary>
    internal Task<object> ContractCommand(string action, PersonnelContractCommand input, CancellationToken ct)
        => Run(action == "delete" ? "Cikar" : input.Id == 0 ? "Ekle" : "Duzenle", async (store, user) => new { id = await store.ContractCommand(action, input, user.Id, user.DisplayName, ct) }, ct);

    internal static void Map(WebApplication app)
    {
        // Every handler goes through Result. ArgumentException and its subclasses become 400, so a
        // null argument error from deeper code is answered as bad input too.
        app.MapGet("/api/personnel", (PersonnelService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/personnel/{id:int}", (int id, PersonnelService s, CancellationToken ct) => Result(() => s.Card(id, ct)));
        app.MapPost("/api/personnel", (PersonnelSave input, PersonnelService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/personnel/delete", (PersonnelCommand input, PersonnelService s, CancellationToken ct) => Result(() => s.Command(input, true, ct)));
        app.MapPost("/api/personnel/approval", (PersonnelCommand input, PersonnelService s, CancellationToken ct) => Result(() => s.Command(input, false, ct)));
        app.MapGet("/api/personnel/{id:int}/documents", (int id, PersonnelService s, CancellationToken ct) => Result(() => s.Documents(id, ct)));
        app.MapGet("/api/personnel/{id:int}/documents/{document:int}", (int id, int document, PersonnelService s, CancellationToken ct) => Result(() => s.Document(id, document, ct)));
        app.MapPost("/api/personnel/documents", (PersonnelDocumentSave input, PersonnelService s, CancellationToken ct) => Result(() => s.SaveDocument(input, false, ct)));
        app.MapPost("/api/personnel/documents/delete", (PersonnelDocumentSave input, PersonnelService s, CancellationToken ct) => Result(() => s.SaveDocument(input, true, ct)));
        // ASP.NET Core routing ranks literal segments above parameters, so the documents and
        // contracts routes win over this catch-all {kind} route; Rows then rejects any other kind
        // with 400.
        app.MapGet("/api/personnel/{id:int}/{kind}", (int id, string kind, DateTime? from, DateTime? until, PersonnelService s, CancellationToken ct) => Result(() => s.Rows(kind, id, from, until, ct)));
        // A missing period is this month.
        app.MapGet("/api/personnel/{id:int}/contracts/{mode}", (int id, string mode, int? year, int? month, PersonnelService s, CancellationToken ct) => Result(() => s.ContractRows(id, mode, year ?? DateTime.Today.Year, month ?? DateTime.Today.Month, ct)));
        // The {action} segment is handed unchanged to ContractCommand, which uses it only to pick
        // the right.
        app.MapPost("/api/personnel/contracts/{action}", (string action, PersonnelContractCommand input, PersonnelService s, CancellationToken ct) => Result(() => s.ContractCommand(action, input, ct)));
    }

    /// <summary>As the accounting groups': bad input 400, rules their own status, access 403, SQL 207/208 ask for the update.</summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); } catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); } catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Personel kartı veya işlem için yetkiniz bulunmuyor."); } catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); } catch (SqlException e) { return Results.Problem(statusCode: 503, detail: e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : "Personel işlemi tamamlanamadı. İşlem geri alındı."); } }
}
