/*
 * Shared core of the partial IntegrationService: it holds the injected dependencies and the
 * authority helpers that the integration entry points call. DemandIntegration checks
 * configuration, session user, company access and program rights. FinancialIntegrationAccess adds
 * the user option check and builds an IntegrationImportContext with the user's default department,
 * and FinancialExportAccess wraps that with option versions and the hidden-document flag.
 * IntegrationCompany loads the active company row and IntegrationDepartment validates departments.
 * The rest serves Liper, Dalbera, the Dalbera Excel import, the e-commerce context and the B2b
 * directory; most of these re-check authority through a callback or after remote calls.
 */
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection)
{
    /// <summary>
    /// formMenu carries the session's active user, company, department and connections; methods
    /// read the company from it at call time, not at construction.
    /// </summary>
    private FormMenu formMenu = menu;
    private ErpIdentityService identityService = identities;
    private ErpDatabaseSettings databaseSettings = settings;
    private Microsoft.Extensions.Configuration.IConfiguration configuration = config;
    private Microsoft.AspNetCore.DataProtection.IDataProtectionProvider dataProtection = protection;
    /// <summary>
    /// Builds a FourIntegrationContext for a program. Customers come from CustomersAsync for that
    /// program, and the hidden flag from admin status or the user's options.
    /// </summary>
    private async System.Threading.Tasks.Task<FourIntegrationContext> DemandFour(string program, string operation, System.Threading.CancellationToken ct)
    {
        // Without a configured ERP database, or with Platform:ForceDemo set, integrations refuse
        // to run.
        if (!databaseSettings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new Allevik.Platform.Application.CardRuleException("Entegrasyon için ERP bağlantısı ve şirket seçimi gerekir.");
        // The session menu is loaded first, so the active user and company are current.
        await formMenu.YukleAsync(ct);
        // The session user is reloaded from the identity service. If there is no session user,
        // user is null, which is denied below.
        var user = formMenu.AktifKullanici is { } sessionUser ? await identityService.FindAsync(sessionUser.Id, ct) : null;
        // Company access and Oku are always required; any other operation is checked in addition.
        if (user is null || !await identityService.CanUseCompanyAsync(user, formMenu.SirketNo, ct) || !await identityService.CustomerPermission(user, "Oku", ct, program) || operation != "Oku" && !await identityService.CustomerPermission(user, operation, ct, program)) throw new ErpAccessDeniedException();
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, formMenu.AktifSirket.Id, databaseSettings.CommandTimeoutSeconds, ct);
        // Non-admins with DigerYetkiFiyatTutarsalAlanlarKapali set are refused.
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        var customers = await identityService.CustomersAsync(user, formMenu.SirketNo, ct, program);
        // The result is true for an admin or when GizliBelgeKullanimi is set; e.g. a non-admin
        // with the option false gets false, and an admin always gets true.
        var hidden = !user.Admin && options.User.GetValueOrDefault("GizliBelgeKullanimi") is true || user.Admin;
        return new FourIntegrationContext(formMenu.SirketNo, formMenu.AktifSirket.Id, user.Id, user.DisplayName, customers, hidden);
    }

    /// <summary>
    /// Same "user:companyId:company" format as KoskaScope.
    /// </summary>
    private static string FourScope(FourIntegrationContext c) => $"{c.UserId}:{c.CompanyId}:{c.Company}";

    /// <summary>
    /// Rebuilds the context and passes the old and new scope strings to
    /// OperationAuthorityScope.Demand.
    /// </summary>
    private async System.Threading.Tasks.Task ReauthorizeFour(FourIntegrationContext expected, string program, string operation, System.Threading.CancellationToken ct)
    {
        var actor = await DemandFour(program, operation, ct);
        OperationAuthorityScope.Demand(FourScope(expected), FourScope(actor));
    }

    /// <summary>
    /// Permission defaults to Oku. The import context is built first; then the user and their
    /// options supply the option versions and the hidden flag.
    /// </summary>
    private async System.Threading.Tasks.Task<IntegrationExportContext> FinancialExportAccess(string program, System.Threading.CancellationToken ct, string permission = "Oku")
    {
        var actor = await FinancialIntegrationAccess(program, permission, ct);
        // The user is loaded again to read Admin; a user who no longer exists is denied.
        var user = await identityService.FindAsync(actor.UserId, ct) ?? throw new ErpAccessDeniedException();
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, actor.UserId, actor.CompanyId, databaseSettings.CommandTimeoutSeconds, ct);
        // The versions of the user's and company's option rows are stored in the export context,
        // together with a hidden flag that is true for admins or when GizliBelgeKullanimi is set.
        return new IntegrationExportContext(actor, Allevik.Platform.Application.CardRecordValues.Version(options.User), Allevik.Platform.Application.CardRecordValues.Version(options.Company), user.Admin || options.User.GetValueOrDefault("GizliBelgeKullanimi") is true);
    }

    /// <summary>
    /// Used by Eti, Maya and Nextrack directly, and by every export context through
    /// FinancialExportAccess.
    /// </summary>
    private async System.Threading.Tasks.Task<IntegrationImportContext> FinancialIntegrationAccess(string program, string permission, System.Threading.CancellationToken ct)
    {
        // Right checks run first, before any option read.
        var user = await DemandIntegration(program, permission, ct);
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, formMenu.AktifSirket.Id, databaseSettings.CommandTimeoutSeconds, ct);
        // Non-admins with DigerYetkiFiyatTutarsalAlanlarKapali set are refused for these programs.
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        // The department is the user's default department, or empty when none is set.
        return new IntegrationImportContext(formMenu.SirketNo, formMenu.AktifSirket.Id, user.Id, user.UserName, user.DisplayName, user.DefaultDepartmentCode ?? "", await identityService.CustomerScopeAsync(user, formMenu.SirketNo, ct), program);
    }

    /// <summary>
    /// Loads the full Sirketler row of the active company from the system database.
    /// </summary>
    private async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> IntegrationCompany(System.Threading.CancellationToken ct)
    {
        using var db = formMenu.SistemBaglantisiOlustur();
        await db.OpenAsync(ct);
        var rows = await SqlRowReader.Read(db, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", databaseSettings.CommandTimeoutSeconds, ct, ("@id", formMenu.AktifSirket.Id));
        // A missing row is a rule error, not an access denial.
        return rows.SingleOrDefault() ?? throw new Allevik.Platform.Application.CardRuleException("Aktif şirket kaydı bulunamadı.");
    }

    /// <summary>
    /// Department check used by the Elektra, Eti and KolayBi runs.
    /// </summary>
    private async System.Threading.Tasks.Task IntegrationDepartment(IntegrationImportContext context, string department, System.Threading.CancellationToken ct)
    {
        using var db = formMenu.SistemBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The department must exist for the company.
        var rows = await SqlRowReader.Read(db, null, "SELECT TOP(1) BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@code", databaseSettings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@code", department));
        // It must also be within the caller's access unless access is unrestricted; e.g. a code
        // that exists but is not in Access.Departments is denied.
        if (!rows.Any() || !(context.Access.Unrestricted || context.Access.Departments.Contains(department))) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Central right check for the import integrations; returns the freshly loaded ErpIdentity.
    /// </summary>
    private async System.Threading.Tasks.Task<ErpIdentity> DemandIntegration(string program, string permission, System.Threading.CancellationToken ct)
    {
        if (!databaseSettings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new Allevik.Platform.Application.CardRuleException("Entegrasyon için ERP bağlantısı ve şirket seçimi gerekir.");
        await formMenu.YukleAsync(ct);
        // No session user means denial, never a null result.
        var sessionUser = formMenu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var user = await identityService.FindAsync(sessionUser.Id, ct) ?? throw new ErpAccessDeniedException();
        // Company access and Oku are always required, and another permission such as Ekle is
        // checked in addition, so a user with Ekle but without Oku is still denied.
        if (!await identityService.CanUseCompanyAsync(user, formMenu.SirketNo, ct) || !await identityService.CustomerPermission(user, "Oku", ct, program) || permission != "Oku" && !await identityService.CustomerPermission(user, permission, ct, program)) throw new ErpAccessDeniedException();
        return user;
    }

    /// <summary>
    /// Liper uses the fixed program code 7-2-9 for its flags.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> LiperContext(System.Threading.CancellationToken ct)
    {
        var user = await Demand(ct);
        return new
        {
            create = await identityService.CustomerPermission(user, "Ekle", ct, "7-2-9"),
            edit = await identityService.CustomerPermission(user, "Duzenle", ct, "7-2-9")
        };
    }

    /// <summary>
    /// Checks configuration, loads the menu and requires company access for the session user as
    /// formMenu holds it, without reloading the user.
    /// </summary>
    private async System.Threading.Tasks.Task<ErpIdentity> Demand(System.Threading.CancellationToken ct)
    {
        if (!databaseSettings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new Allevik.Platform.Application.CardRuleException("Entegrasyon için ERP bağlantısı ve şirket seçimi gerekir.");
        await formMenu.YukleAsync(ct);
        var user = formMenu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identityService.CanUseCompanyAsync(user, formMenu.SirketNo, ct)) throw new ErpAccessDeniedException();
        await identityService.CustomersAsync(user, formMenu.SirketNo, ct, "7-2-9");
        return user;
    }

    internal async System.Threading.Tasks.Task<object> Liper(LiperImportCommand input, bool execute, System.Threading.CancellationToken ct)
    {
        var user = await Demand(ct);
        using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The importer gets the company, user and a protector specific to Liper.
        var importer = new LiperImportStore(connection, databaseSettings.CommandTimeoutSeconds, formMenu.SirketNo, formMenu.AktifSirket.Id, user.Id, user.DisplayName, dataProtection.CreateProtector("Allevik.Integrations.Liper.v1"));
        // The run date is the server's local today. The Ekle and Duzenle flags are looked up only
        // when executing, since && short-circuits, so a preview passes false for both.
        return await importer.Run(input, execute, System.DateTime.Today, ct, execute && await identityService.CustomerPermission(user, "Ekle", ct, "7-2-9"), execute && await identityService.CustomerPermission(user, "Duzenle", ct, "7-2-9"));
    }

    /// <summary>
    /// Program code under which every Dalbera right is checked.
    /// </summary>
    private const string DalberaProgram = "98-014-12";
    /// <summary>
    /// Builds the Dalbera authority with the same right and option checks as
    /// FinancialIntegrationAccess, but around a BankContext, with the user's default department
    /// carried separately.
    /// </summary>
    private async System.Threading.Tasks.Task<DalberaAuthority> DemandDalbera(string operation, System.Threading.CancellationToken ct)
    {
        if (!databaseSettings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new Allevik.Platform.Application.CardRuleException("Dalbera için ERP bağlantısı ve şirket seçimi gerekir.");
        await formMenu.YukleAsync(ct);
        var user = await identityService.FindAsync(formMenu.AktifKullanici!.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identityService.CanUseCompanyAsync(user, formMenu.SirketNo, ct) || !await identityService.CustomerPermission(user, "Oku", ct, DalberaProgram) || operation != "Oku" && !await identityService.CustomerPermission(user, operation, ct, DalberaProgram)) throw new ErpAccessDeniedException();
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, formMenu.AktifSirket.Id, databaseSettings.CommandTimeoutSeconds, ct);
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        // Customers come from CustomersAsync for the Dalbera program rather than from a customer
        // scope.
        var context = new BankContext(formMenu.SirketNo, formMenu.AktifSirket.Id, user.Id, user.DisplayName, await identityService.CustomersAsync(user, formMenu.SirketNo, ct, DalberaProgram));
        // The option versions and the hidden flag (admin or GizliBelgeKullanimi) travel with the
        // context; the department is empty when the user has no default.
        return new DalberaAuthority(context, Allevik.Platform.Application.CardRecordValues.Version(options.User), Allevik.Platform.Application.CardRecordValues.Version(options.Company), user.Admin || options.User.GetValueOrDefault("GizliBelgeKullanimi") is true, user.DefaultDepartmentCode ?? "");
    }

    /// <summary>
    /// Synchronous despite returning a Task. The store receives the hash of the authority, the
    /// hidden flag and the default department.
    /// </summary>
    private System.Threading.Tasks.Task<DalberaStore> Dalbera(Microsoft.Data.SqlClient.SqlConnection db, DalberaAuthority authority, System.Threading.CancellationToken ct)
        => System.Threading.Tasks.Task.FromResult(new DalberaStore(db, authority.Context, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.Dalbera.v1"), authority.AllowHidden, DalberaStore.Hash(authority), authority.Department));

    /// <summary>
    /// Passes the original and fresh BankContext to OperationAuthorityScope.Demand.
    /// </summary>
    private async System.Threading.Tasks.Task ReauthorizeDalbera(DalberaAuthority expected, string operation, System.Threading.CancellationToken ct)
    {
        var actor = await DemandDalbera(operation, ct);
        OperationAuthorityScope.Demand(expected.Context, actor.Context);
    }

    internal async System.Threading.Tasks.Task<object> DalberaContext(System.Threading.CancellationToken ct)
    {
        var context = await DemandDalbera("Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = await Dalbera(db, context, ct);
        // Parameters open in editable form only with Duzenle.
        var parameters = await store.OpenParameters(await identityService.CustomerPermission(formMenu.AktifKullanici!, "Duzenle", ct, DalberaProgram), ct);
        // withholding follows the Duzenle right, and the range defaults to the last seven days.
        return new
        {
            parameters,
            departments = new[] { new { id = context.Department, name = context.Department } },
            department = context.Department,
            start = OrderImportService.Today.AddDays(-7).ToString("yyyy-MM-dd"),
            end = OrderImportService.Today.ToString("yyyy-MM-dd"),
            create = await identityService.CustomerPermission(formMenu.AktifKullanici!, "Ekle", ct, DalberaProgram),
            withholding = await identityService.CustomerPermission(formMenu.AktifKullanici!, "Duzenle", ct, DalberaProgram)
        };
    }

    internal async System.Threading.Tasks.Task<object> DalberaSaveParameters(DalberaParameterSave input, System.Threading.CancellationToken ct)
    {
        var context = await DemandDalbera("Duzenle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = await Dalbera(db, context, ct);
        // The callback repeats Duzenle and the context comparison before the store saves.
        await store.SaveParameters(input, true, t => ReauthorizeDalbera(context, "Duzenle", t), ct);
        return await store.OpenParameters(await identityService.CustomerPermission(formMenu.AktifKullanici!, "Duzenle", ct, DalberaProgram), ct);
    }

    internal async System.Threading.Tasks.Task<object> DalberaListDocuments(DalberaList input, System.Threading.CancellationToken ct)
    {
        var context = await DemandDalbera("Oku", ct);
        // The requested department must equal the user's default department, as offered by
        // DalberaContext.
        if (input.Options is null || input.Options.Department is null || input.Options.Department != context.Department) throw new System.ArgumentException("Dalbera aktarım seçenekleri geçersiz.");
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = await Dalbera(db, context, ct);
        // Listing requires stored parameters; Dalbera has no draft path.
        var clientParameters = await store.Parameters(null, ct) ?? throw new Allevik.Platform.Application.CardRuleException("Seçili şirkete Dalbera bağlantı tanımı kaydedin.");
        using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = System.TimeSpan.FromMinutes(3) };
        // Address, user name and password all come from the stored parameters.
        var documents = await new DalberaClient(http).List(DalberaStore.S(clientParameters, "ServisAdresi"), DalberaStore.S(clientParameters, "KullaniciAdi"), DalberaStore.S(clientParameters, "Sifre"), input.Mode, input.Start, input.End, ct);
        // Re-checked after the remote call.
        await ReauthorizeDalbera(context, "Oku", ct);
        // The hash of the parameters used for listing must equal a fresh read; a definition
        // deleted in the meantime hashes as an empty dictionary and fails too.
        var expectedClientVersion = DalberaStore.Hash(clientParameters);
        if (expectedClientVersion != DalberaStore.Hash(await store.Parameters(null, ct) ?? [])) throw new Allevik.Platform.Application.CardRuleException("Dalbera bağlantı tanımı değişti. Yeniden listeleyin.");
        var items = new List<object>();
        var errors = new List<string>();
        foreach (var document in documents)
        {
            // Each preview receives that hash. Access-denied documents are skipped silently, and
            // rule errors are reported with the document number.
            try { items.Add(await store.Preview(document, input.Options, ct, DalberaStore.Hash(clientParameters))); }
            catch (ErpAccessDeniedException) { }
            catch (Allevik.Platform.Application.CardRuleException exception) { errors.Add(document.Number + " · " + exception.Message); }
        }
        // A final re-check after the previews.
        await ReauthorizeDalbera(context, "Oku", ct);
        return new { items, errors };
    }

    internal async System.Threading.Tasks.Task<object> DalberaEditNumber(DalberaEdit input, System.Threading.CancellationToken ct)
    {
        var authority = await DemandDalbera("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = await Dalbera(db, authority, ct);
        // Edit and transfer both need Ekle and re-check it through the callback.
        return await store.Edit(input, t => ReauthorizeDalbera(authority, "Ekle", t), ct);
    }

    internal async System.Threading.Tasks.Task<object> DalberaTransfer(DalberaExecute input, System.Threading.CancellationToken ct)
    {
        var context = await DemandDalbera("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = await Dalbera(db, context, ct);
        return await store.Execute(input, await IntegrationCompany(ct), t => ReauthorizeDalbera(context, "Ekle", t), ct);
    }
    /// <summary>
    /// Program code for the Dalbera Excel import. It is separate from DalberaProgram, so rights for
    /// the two are checked separately.
    /// </summary>
    private const string DalberaExcelProgram = "98-014-10";

    private System.Threading.Tasks.Task<IntegrationExportContext> ExcelAuthority(string permission, System.Threading.CancellationToken ct)
        => FinancialExportAccess(DalberaExcelProgram, ct, permission);

    private DalberaExcelStore ExcelStore(Microsoft.Data.SqlClient.SqlConnection db, IntegrationExportContext actor)
        => new(db, actor, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.DalberaExcel.v1"));

    /// <summary>
    /// Compares the Bank value of the original context with a fresh one derived under the given
    /// permission.
    /// </summary>
    private async System.Threading.Tasks.Task ExcelReauthorize(IntegrationExportContext actor, string permission, System.Threading.CancellationToken ct)
    {
        var expected = actor.Bank;
        var current = await ExcelAuthority(permission, ct);
        OperationAuthorityScope.Demand(expected, current.Bank);
    }

    /// <summary>
    /// Checks the posted table and options without touching the database; the preview and validate
    /// calls run it before authority.
    /// </summary>
    private static void ValidateExcelInput(DalberaExcelPreview input)
    {
        if (input.Options is null || input.Table is null) throw new System.ArgumentException("Excel satırları ve aktarım seçenekleri gereklidir.");
        // The converted table is disposed at once and not otherwise used; building it lets
        // exceptions from ToTable surface here.
        using var copy = input.Table.ToTable();
        // Warehouse is required, at most 100 characters. EInvoiceType must be 1 or 3 and
        // EArchiveType 2, 4 or 5, the same groups ExcelSeries reports.
        if (input.Options.Warehouse is null || input.Options.Warehouse.Length > 100 || input.Options.EInvoiceType is not (1 or 3) || input.Options.EArchiveType is not (2 or 4 or 5)) throw new System.ArgumentException("Ambar veya e-belge seri seçimi geçersiz.");
    }

    internal async System.Threading.Tasks.Task<object> DalberaExcelContext(WebPreferencesStore prefs, System.Threading.CancellationToken ct)
    {
        var actor = await ExcelAuthority("Oku", ct);
        var saved = await prefs.Read(ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var warehouses = await ExcelWarehouses(db, actor, "", ct);
        var series = await ExcelSeries(db, actor, ct);
        // Prefers series 1 when present, else the first of type 1 or 3. ExcelSeries always adds a
        // fallback for each group, so First always finds one.
        var electronicEInvoice = series.Any(s => s.Id == 1) ? 1 : series.First(s => s.Id is 1 or 3).Id;
        // The same rule for e-archive: 2 is preferred, else the first of 2, 4 or 5.
        var electronicEArchive = series.Any(s => s.Id == 2) ? 2 : series.First(s => s.Id is 2 or 4 or 5).Id;
        // Without remembered choices, a fixed default set is returned; prefsReason says why
        // preferences are unavailable.
        return new
        {
            create = await identityService.CustomerPermission(formMenu.AktifKullanici!, "Ekle", ct, DalberaExcelProgram), delete = await identityService.CustomerPermission(formMenu.AktifKullanici!, "Cikar", ct, DalberaExcelProgram),
            remembered = saved.Values.DalberaExcel ?? new Allevik.Platform.Application.DalberaExcelRemembered(false, true, true, true, false, true), prefsAvailable = saved.Available, prefsReason = saved.Reason,
            warehouses, series,
            eInvoice = electronicEInvoice, eArchive = electronicEArchive, date = OrderImportService.Today.ToString("yyyy-MM-dd")
        };
    }

    /// <summary>
    /// Collects one entry per series type 1 to 5 that has a standard numbering option, then adds
    /// defaults so that each group has at least one.
    /// </summary>
    private async System.Threading.Tasks.Task<ExcelSeriesItem[]> ExcelSeries(Microsoft.Data.SqlClient.SqlConnection db, IntegrationExportContext actor, System.Threading.CancellationToken ct)
    {
        var result = new List<ExcelSeriesItem>();
        foreach (int type in new[] { 1, 2, 3, 4, 5 })
        {
            // Numbering options are read for the actor's company, user and department, and the
            // first "standard" option wins.
            var options = await ErpNumbering.Read(db, null, new ErpNumberScope(actor.Company, actor.UserId, actor.Actor.Department, 16, type), ct, false, Allevik.Platform.Application.DalberaExcelRules.SeriesNumber, 16);
            var option = options.FirstOrDefault(t => t.Mode == "standard");
            // Named by its prefix, or by the option name when the prefix is blank.
            if (option is not null) result.Add(new(type, string.IsNullOrWhiteSpace(option.Prefix) ? option.Name : option.Prefix));
        }
        // If neither type 1 nor type 3 exists, type 1 is added as E-Fatura; e.g. if only type 4 is
        // found, the result is [4, 1].
        if (!result.Any(s => s.Id is 1 or 3)) result.Add(new(1, "E-Fatura"));
        if (!result.Any(s => s.Id is 2 or 4 or 5)) result.Add(new(2, "E-Arşiv"));
        return result.ToArray();
    }

    private async System.Threading.Tasks.Task<object[]> ExcelWarehouses(Microsoft.Data.SqlClient.SqlConnection db, IntegrationExportContext actor, string search, System.Threading.CancellationToken ct)
    {
        // Searches longer than 100 characters are rejected.
        if (search.Length > 100) throw new System.ArgumentException("Ambar araması en fazla100 karakter olabilir.");
        // An empty search matches every warehouse of the company.
        var rows = await SqlRowReader.Read(db, null, "SELECT * FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND (@search='' OR CHARINDEX(@search,ISNULL(AmbarKodu,'')+' '+ISNULL(Adi,''))>0) ORDER BY AmbarKodu,ID", databaseSettings.CommandTimeoutSeconds, ct, ("@company", actor.Company), ("@search", search));
        // Visibility is filtered in memory before Take(100), so up to 100 visible warehouses come
        // back even when hidden ones sort first.
        return rows.Where(r => IntegrationExportScope.Visible(r, actor.Access, actor.AllowHidden)).Take(100).Select(r => new { id = r["ID"], code = DalberaStore.S(r, "AmbarKodu"), name = DalberaStore.S(r, "Adi") }).ToArray();
    }

    internal async System.Threading.Tasks.Task<object> DalberaExcelWarehouses(string? search, System.Threading.CancellationToken ct)
    {
        var actor = await ExcelAuthority("Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return new { warehouses = await ExcelWarehouses(db, actor, search ?? "", ct) };
    }

    /// <summary>
    /// Reads an uploaded XLSX file into a table for the grid.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> DalberaExcelRead(OrderImportFile file, System.Threading.CancellationToken ct)
    {
        var actor = await ExcelAuthority("Oku", ct);
        // Only .xlsx is accepted, in any letter case. The limit of 22,000,000 base64 characters
        // decodes to at most 16.5 million bytes.
        if (file.Name is null || file.Name.Length > 255 || !System.IO.Path.GetExtension(file.Name).Equals(".xlsx", System.StringComparison.OrdinalIgnoreCase) || file.Content is null || file.Content.Length > 22_000_000) throw new System.ArgumentException("En fazla16 MB XLSX dosyası seçin; XLS kaynakta desteklenmiyor.");
        byte[] bytes; try { bytes = System.Convert.FromBase64String(file.Content); } catch (FormatException) { throw new System.ArgumentException("XLSX dosya içeriği geçersiz."); }
        // Authority is re-checked after parsing. Invalid archive data, bad XML and duplicate
        // column headers all become one argument error.
        try { var table = Allevik.Platform.Application.DalberaExcelTable.Read(bytes); await ExcelReauthorize(actor, "Oku", ct); return ExcelTableView(table); }
        catch (Exception exception) when (exception is System.IO.InvalidDataException or System.Xml.XmlException or System.Data.DuplicateNameException) { throw new System.ArgumentException("XLSX dosya yapısı veya yinelenen sütun başlığı geçersiz."); }
    }

    /// <summary>
    /// Shared view for read and posted tables: numeric columns, the display grid and a row-count
    /// message.
    /// </summary>
    internal static object ExcelTableView(Allevik.Platform.Application.DalberaExcelTable table) => new { table, numericColumns = table.NumericColumns(), grid = table.DisplayRows(), message = table.Rows.Length + " satır okundu." };

    internal async System.Threading.Tasks.Task<object> DalberaExcelRows(Allevik.Platform.Application.DalberaExcelTable table, System.Threading.CancellationToken ct)
    {
        await ExcelAuthority("Oku", ct);
        return ExcelTableView(table);
    }

    internal async System.Threading.Tasks.Task<object> DalberaExcelPreview(DalberaExcelPreview input, System.Threading.CancellationToken ct)
    {
        ValidateExcelInput(input);
        var actor = await ExcelAuthority("Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var company = await IntegrationCompany(ct);
        // Groups are built from the table and options using today's date.
        var groups = Allevik.Platform.Application.DalberaExcelRules.Groups(input.Table, input.Options, OrderImportService.Today);
        var items = new List<object>();
        // A new ExcelStore is made for each group on the same connection.
        foreach (var group in groups) items.Add(await ExcelStore(db, actor).Preview(group, input.Options, company, ct));
        await ExcelReauthorize(actor, "Oku", ct);
        return new { items, message = groups.Length + " belge grubu önizlendi. Grid filtresi aktarım kapsamını daraltmaz." };
    }

    internal async System.Threading.Tasks.Task<object> DalberaExcelValidate(DalberaExcelPreview input, System.Threading.CancellationToken ct)
    {
        ValidateExcelInput(input);
        var actor = await ExcelAuthority("Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // Validation runs on the full input, with a re-check afterwards.
        var result = await ExcelStore(db, actor).Validate(input, ct);
        await ExcelReauthorize(actor, "Oku", ct);
        return result;
    }

    /// <summary>
    /// Execute and refresh both need Ekle and re-check it via the callback.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> DalberaExcelRun(DalberaExcelExecute input, bool refresh, System.Threading.CancellationToken ct)
    {
        var actor = await ExcelAuthority("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var company = await IntegrationCompany(ct);
        return refresh
            ? await ExcelStore(db, actor).Refresh(input, company, t => ExcelReauthorize(actor, "Ekle", t), ct)
            : await ExcelStore(db, actor).Execute(input, company, t => ExcelReauthorize(actor, "Ekle", t), ct);
    }

    internal async System.Threading.Tasks.Task<object> DalberaExcelEdit(DalberaExcelEdit input, System.Threading.CancellationToken ct)
    {
        var actor = await ExcelAuthority("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await ExcelStore(db, actor).Edit(input, await IntegrationCompany(ct), t => ExcelReauthorize(actor, "Ekle", t), ct);
    }

    /// <summary>
    /// Series preparation needs Ekle.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> DalberaExcelPrepare(System.Threading.CancellationToken ct)
    {
        var actor = await ExcelAuthority("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await ExcelStore(db, actor).PrepareSeries(t => ExcelReauthorize(actor, "Ekle", t), ct);
    }

    /// <summary>
    /// Remembered choices are saved only after a re-check; no company connection is used.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> DalberaExcelPreferences(Allevik.Platform.Application.DalberaExcelRemembered input, WebPreferencesStore prefs, System.Threading.CancellationToken ct)
    {
        var actor = await ExcelAuthority("Oku", ct);
        await ExcelReauthorize(actor, "Oku", ct);
        await prefs.SaveDalberaExcel(input, ct);
        return new { saved = true };
    }

    /// <summary>
    /// Delete preview and delete both need Cikar.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> DalberaExcelDeletePreview(Allevik.Platform.Application.DalberaExcelTable input, System.Threading.CancellationToken ct)
    {
        var actor = await ExcelAuthority("Cikar", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var result = await ExcelStore(db, actor).DeletePreview(input, ct);
        await ExcelReauthorize(actor, "Cikar", ct);
        return result;
    }

    internal async System.Threading.Tasks.Task<object> DalberaExcelDelete(DalberaExcelDelete input, System.Threading.CancellationToken ct)
    {
        var actor = await ExcelAuthority("Cikar", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return await ExcelStore(db, actor).Delete(input, t => ExcelReauthorize(actor, "Cikar", t), ct);
    }

    internal async System.Threading.Tasks.Task<object> ECommerceContext(string mode, System.Threading.CancellationToken ct)
    {
        // Maps each mode to its program code; an unknown mode is a 404 rule error.
        var program = mode switch
        {
            "nop" => "32-01-001", "ticimax" => "32-01-002", "marketplace" => "32-02-001", "entegra" => "32-02-002", "sentos" => "32-02-003",
            _ => throw new Allevik.Platform.Application.CardRuleException("E-ticaret entegrasyon modu bulunamadı.", 404)
        };
        // Only Oku on that program is checked.
        var company = await DemandCommerceRead(program, ct);
        using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new ECommerceContextStore(connection, databaseSettings.CommandTimeoutSeconds, company);
        var warehouses = await store.Warehouses(ct);
        var options = await store.Options(mode, ct);
        var entegraShowsOrderDate = true;
        // Only entegra reads the order-date display setting from the system database; the other
        // modes keep true.
        if (mode == "entegra")
        {
            using var system = formMenu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            entegraShowsOrderDate = await store.EntegraShowsOrderDate(system, formMenu.AktifSirket.Id, ct);
        }
        // Today's date is taken in Turkey Standard Time from UTC, whatever the server's time zone.
        var today = System.DateOnly.FromDateTime(System.TimeZoneInfo.ConvertTimeBySystemTimeZoneId(System.DateTime.UtcNow, "Turkey Standard Time"));
        // start is null for nop, seven days back for marketplace, and five days back for the other
        // modes.
        return new { warehouses, options, entegraShowsOrderDate, start = mode == "nop" ? null : (System.DateOnly?)today.AddDays(mode == "marketplace" ? -7 : -5), end = today.AddDays(-5) };
    }

    private async System.Threading.Tasks.Task<string> DemandCommerceRead(string program, System.Threading.CancellationToken ct)
    {
        if (!databaseSettings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new Allevik.Platform.Application.CardRuleException("E-ticaret için ERP bağlantısı ve şirket seçimi gerekir.");
        await formMenu.YukleAsync(ct);
        var user = formMenu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // A missing company selection raises CompanySelectionRequiredException rather than an
        // access denial.
        var company = formMenu.SirketNo ?? throw new CompanySelectionRequiredException();
        // Requires company access and Oku, and returns the company code that the stores use.
        if (!await identityService.CanUseCompanyAsync(user, company, ct) || !await identityService.CustomerPermission(user, "Oku", ct, program)) throw new ErpAccessDeniedException();
        return company;
    }

    internal async System.Threading.Tasks.Task<object> B2bDirectory(string mode, System.Threading.CancellationToken ct)
    {
        // Maps each mode to its program code; an unknown mode is a 404.
        var program = mode switch
        {
            "users" => "43-001",
            "slides" => "43-002",
            _ => throw new Allevik.Platform.Application.CardRuleException("B2b rehberi bulunamadı.", 404)
        };
        var company = await DemandCommerceRead(program, ct);
        // The B2b licence is checked after the rights and gives a 403 when absent.
        if (!new ErpElectronicModuleLicense(configuration).HasModule("B2b")) throw new Allevik.Platform.Application.CardRuleException("B2b lisansı bulunamadı.", 403);
        using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var store = new B2bDirectoryStore(connection, databaseSettings.CommandTimeoutSeconds, company);
        return new
        {
            items = mode == "users" ? await store.Users(ct) : await store.Slides(ct)
        };
    }

    /// <summary>
    /// A series entry: the type id and its display name.
    /// </summary>
    internal sealed record ExcelSeriesItem(int Id, string Name);
}
