/*
 * Serves the web card screens for rows of dbo.Cariler in the active company: load, save, delete,
 * totals, audit history, context and menu actions, bulk assignment, automatic and special closing,
 * quick transactions, electronic labels and the taxpayer query. Most entry points follow the same
 * order: refuse or answer from DemoCustomerCards when Demo is on, check role permissions through
 * Permissions or ids, confirm the row through AuthorizeRow, then open a company or system
 * connection taken from menu. Writes run in serializable transactions, reread the row with
 * UPDLOCK,HOLDLOCK and compare a fingerprint sent by the client, so two saves cannot both succeed
 * on the same state. Column metadata read by Schema decides which card fields exist, which become
 * read-only and how each string value is bound as a typed SQL parameter.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
namespace Allevik.Platform.Server;
/// <summary>
/// Primary-constructor dependencies are copied into private fields on the next line, and every
/// method works through those fields.
/// </summary>
internal sealed class CustomerCardService(FormMenu formMenu, ErpIdentityService identities, ErpDatabaseSettings settings, SqlCustomerReader scopeReader, IConfiguration config, ErpElectronicModuleLicense electronicLicense)
{
    /// <summary>
    /// menu carries the active user, company number, company id, period and department for the
    /// request, and creates both the company and system connections. Most methods call YukleAsync
    /// or CariYetkileriniYukleAsync before they read menu.AktifKullanici or menu.SirketNo.
    /// </summary>
    FormMenu menu = formMenu; ErpIdentityService ids = identities; ErpDatabaseSettings dbSettings = settings; SqlCustomerReader scope = scopeReader; IConfiguration configuration = config; ErpElectronicModuleLicense electronic = electronicLicense;
    /// <summary>
    /// GetValue&lt;bool&gt; yields false when the key is missing, so Demo is true only when the
    /// database settings are not configured or Platform:ForceDemo is explicitly true. Demo branches
    /// never open a SQL connection.
    /// </summary>
    bool Demo => !dbSettings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// One row of sys.columns for dbo.Cariler. Length is max_length in bytes, and -1 means a max
    /// type. Default is true when default_object_id is nonzero. AddParameter and the insert check
    /// in Save read these flags.
    /// </summary>
    internal sealed record Column(string Name, string Type, int Length, byte Precision, byte Scale, bool Nullable, bool Identity, bool Default, bool Generated);

    /// <summary>
    /// Dispatches on operation. "options" returns the stored options with their version and canRun,
    /// and "preferences" saves options against a version. Any other value runs the closing, and the
    /// second argument to Run is true only for "execute". The read permission "Oku" under key
    /// "4-2-13" is needed for every operation, while "Ekle" is checked only for the "close" filter
    /// action.
    /// </summary>
    internal async Task<object> AutomaticClosing(string operation, AutomaticSpecialClosingCommand? input, SaveAutomaticClosingOptions? preference, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda otomatik özel hesap kapatma kaydı yapılamaz.", 409);
        // YukleAsync fills menu before the active user is read, and a null user is treated as
        // denied.
        await menu.YukleAsync(ct); var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await ids.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await ids.CustomerPermission(user, "Oku", ct, "4-2-13")) throw new ErpAccessDeniedException();
        var access = await ids.CustomerScopeAsync(user, menu.SirketNo, ct);
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        // The flag row comes from the system database. A user with no row there is denied rather
        // than given default flags.
        var flags = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", dbSettings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // is true only matches a boolean true, so a NULL or false flag lets the user through.
        // Admins skip the check entirely.
        if (!user.Admin && flags.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        var canRun = await ids.CustomerPermission(user, "Ekle", ct, "4-2-13");
        // canRun gates only the "close" action; it is also returned with the options so the client
        // can reflect it.
        if (input?.Filter?.Action == "close" && !canRun) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // The secret flag given to the store is true for admins or when GizliBelgeKullanimi is
        // true, and false for NULL.
        var store = new AutomaticSpecialClosingStore(connection, new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access), user.Admin || flags.GetValueOrDefault("GizliBelgeKullanimi") is true, dbSettings.CommandTimeoutSeconds);
        if (operation == "options") { var options = await store.Options(ct); return new { options, version = options.Version, canRun }; }
        if (operation == "preferences")
        {
            // Both options and a non-empty version must be present; the 409 asks the client to
            // reload so the save is checked against current options.
            if (preference?.Options is null || string.IsNullOrEmpty(preference.Version)) throw new CardRuleException("Kapatma seçeneklerini yeniden yükleyin.", 409);
            return await store.SaveOptions(preference.Options, preference.Version, ct);
        }
        // A null command is rejected here, after options and preferences have been handled,
        // because only the run path needs it.
        return await store.Run(input ?? throw new CardRuleException("Kapatma isteği eksik."), operation == "execute", ct);
    }

    /// <summary>
    /// Offers only the KullanimTuru and SektorKodu field definitions. These are the same two keys
    /// AssignBulk accepts, and the Edit permission is required for both.
    /// </summary>
    internal async Task<object> BulkOptions(CancellationToken ct)
    {
        if (!(await Permissions(ct)).Edit) throw new ErpAccessDeniedException();
        return new { fields = CustomerCardFields.All.Where(f => f.Key is "KullanimTuru" or "SektorKodu").Select(f => new { key = f.Key, label = f.Label, options = f.Options }) };
    }
    /// <summary>
    /// The field whitelist is checked before the Demo and permission checks, so an invalid field
    /// gets a rule error in every environment.
    /// </summary>
    internal async Task<object> AssignBulk(CustomerBulkAssignment input, bool execute, CancellationToken ct)
    {
        if (input.Field is not ("KullanimTuru" or "SektorKodu")) throw new CardRuleException("Toplu atanacak alan geçersiz.");
        if (Demo) throw new CardRuleException("Örnek ortamda toplu cari kaydı kapalıdır.", 409);
        if (!(await Permissions(ct)).Edit) throw new ErpAccessDeniedException();
        // access is loaded after Permissions, which already filled menu through
        // CariYetkileriniYukleAsync, so AktifKullanici is read without a null check here.
        var access = await menu.CariYetkileriniYukleAsync(ct); var user = menu.AktifKullanici;
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // The callback converts each row to text, throws ErpAccessDeniedException when the row is
        // outside the user's scope, and otherwise returns true.
        return await new CustomerBulkAssignmentStore(connection, menu.SirketNo, user.Id, user.DisplayName, dbSettings.CommandTimeoutSeconds).Run(input, execute, row => { AssertScope(CardRecordValues.Text(row), access); return true; }, ct);
    }
    /// <summary>
    /// Turns a raw SQL row into invariant-culture text for AssertScope, keeping NULL as null.
    /// AssertScope reads only YetkiKodu, BolumKodu and Turu, and Turu must parse as a short.
    /// </summary>
    static Dictionary<string, string> ContextScopeValues(Dictionary<string, object?> row) => row.ToDictionary(p => p.Key, p => p.Value is null ? null : Convert.ToString(p.Value, CultureInfo.InvariantCulture));
    /// <summary>
    /// AuthorizeRow runs before and after the movements read, so the result is returned only if the
    /// customer is still visible to this user once the read finishes.
    /// </summary>
    internal async Task<object> ContextOrders(int customer, OrderEditorService orders, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda cari sipariş hareketleri kullanılamıyor.", 409);
        await AuthorizeRow(customer, ct);
        var result = await orders.CustomerMovements(customer, ct);
        await AuthorizeRow(customer, ct);
        return result;
    }
    /// <summary>
    /// Permissions runs before the Demo branch, so even demo callers go through the permission
    /// check. In demo mode a missing Turu is read as "0", and deletion and archiving are reported
    /// as unavailable.
    /// </summary>
    internal async Task<object> ContextState(int id, CancellationToken ct)
    {
        var permissions = await Permissions(ct);
        if (Demo) { var demo = DemoCustomerCards.Read(id); return new { type = Convert.ToInt16(demo.GetValueOrDefault("Turu") ?? "0"), previousType = (short?)null, canDelete = false, archiveSupported = false }; }
        // AuthorizeRow confirms visibility through the scoped reader, and AssertScope below checks
        // the full row again against the loaded access.
        await AuthorizeRow(id, ct); var access = await menu.CariYetkileriniYukleAsync(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // SELECT * is used so the presence of ArsivOncekiTuru in the returned row can be detected.
        // A missing row is reported as access denied, not as not found.
        var row = (await SqlRowReader.Read(connection, null, "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", dbSettings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        AssertScope(ContextScopeValues(row), access);
        var previous = row.GetValueOrDefault("ArsivOncekiTuru");
        // archiveSupported depends only on whether the column came back in the row, not on its
        // value. canDelete reuses the Delete permission.
        return new { type = Convert.ToInt16(row["Turu"]), previousType = previous is null ? (short?)null : Convert.ToInt16(previous), canDelete = permissions.Delete, archiveSupported = row.ContainsKey("ArsivOncekiTuru") };
    }
    /// <summary>
    /// With a null command the method opens the closing data and reports canExecute. With a command
    /// it executes the closing and returns its id, and then write permission is required.
    /// </summary>
    internal async Task<object> ContextClosing(int customer, SpecialAccountClosingCommand? input, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda özel hesap kapatma işlemi yapılamaz.", 409);
        var access = await menu.CariYetkileriniYukleAsync(ct);
        await AuthorizeRow(customer, ct);
        var user = menu.AktifKullanici;
        // CanWriteCustomerAsync with false is the same check Permissions uses for its add flags.
        var canExecute = await ids.CanWriteCustomerAsync(user, false, ct);
        if (input is not null && !canExecute) throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var flags = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", dbSettings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Non-admins whose DigerYetkiFiyatTutarsalAlanlarKapali flag is true cannot open or
        // execute special closing.
        if (!user.Admin && flags.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // The store gets a no-op callback and null for its last argument, and the same secret rule
        // as AutomaticClosing.
        var store = new SpecialAccountClosingStore(connection, new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access), user.Admin || flags.GetValueOrDefault("GizliBelgeKullanimi") is true, dbSettings.CommandTimeoutSeconds, () => { }, null);
        if (input is null) return new { data = await store.Open(customer, ct), canExecute };
        return new { id = await store.Execute(input, ct) };
    }
    /// <summary>
    /// Requires the Delete permission, not Edit, before the row is authorized.
    /// </summary>
    internal async Task<object> ContextCommand(CustomerContextCommand input, bool execute, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda cari durum ve gönderim kaydı yapılamaz.", 409);
        if (!(await Permissions(ct)).Delete) throw new ErpAccessDeniedException();
        await AuthorizeRow(input.Id, ct);
        var access = await menu.CariYetkileriniYukleAsync(ct); var user = menu.AktifKullanici;
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // The store calls back with raw rows, which ContextScopeValues converts before
        // AssertScope; out-of-scope rows throw.
        return await new CustomerContextCommandStore(connection, menu.SirketNo, user.Id, user.DisplayName, dbSettings.CommandTimeoutSeconds).Run(input, execute, row => { AssertScope(ContextScopeValues(row), access); return true; }, ct);
    }
    /// <summary>
    /// Checks the active user again through ids.FindAsync instead of using the menu user object
    /// directly, and returns the customer access tied to key "4-1-1".
    /// </summary>
    internal async Task<CustomerAccess> DemandNewConversion(CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        var actor = await ids.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await ids.CanUseCompanyAsync(actor, menu.SirketNo, ct) || !await ids.CanWriteCustomerAsync(actor, false, ct)) throw new ErpAccessDeniedException();
        return await ids.CustomersAsync(actor, menu.SirketNo, ct, "4-1-1");
    }
    /// <summary>
    /// Runs inside the caller's transaction. The locked Read holds UPDLOCK,HOLDLOCK on the row
    /// until the caller commits or rolls back. A missing row raises the 404 rule error from Read
    /// before the scope check.
    /// </summary>
    internal async Task DemandConversionRecord(SqlConnection connection, SqlTransaction transaction, int id, CancellationToken ct)
    {
        var access = await DemandNewConversion(ct);
        var schema = await Schema(connection, transaction, ct);
        AssertScope(await Read(connection, transaction, id, schema, true, ct), access);
    }

    /// <summary>
    /// Builds CardPermissions positionally. The first and third values come from the same
    /// CanWriteCustomerAsync(user, false) call, the second from the call with true, and the fourth
    /// from the delete check. Demo grants all four.
    /// </summary>
    internal async Task<CardPermissions> Permissions(CancellationToken ct)
    {
        if (Demo) return new(true, true, true, true);
        await menu.CariYetkileriniYukleAsync(ct); var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var add = await ids.CanWriteCustomerAsync(user, false, ct);
        return new(add, await ids.CanWriteCustomerAsync(user, true, ct), add, await ids.CanDeleteCustomerAsync(user, ct));
    }

    /// <summary>
    /// Returns the card for a mode and id. The fingerprint is always computed from the unmodified
    /// row, even in copy mode, where the values sent back are CustomerCardRules.Copy of that row.
    /// </summary>
    internal async Task<CustomerCard> Load(string mode, int id, CancellationToken ct)
    {
        CustomerCardRules.ValidateMode(mode, id); var permissions = await Permissions(ct); CheckPermission(permissions, mode);
        if (Demo)
        {
            // A new demo card is pre-filled with department "01", which matches the single
            // department option the demo offers below.
            var model = id > 0 ? DemoCustomerCards.Read(id) : CustomerCardRules.Defaults(); if (mode == "new") model["BolumKodu"] = "01";
            var values = mode == "copy" ? CustomerCardRules.Copy(model) : model;
            // Demo lookups are fixed lists: one department, and four currencies keyed "1", "2",
            // "3" and "5". The required list is the fixed four keys that Required always starts
            // with.
            return new(id, mode, CustomerCardRules.Fingerprint(model), values, CustomerCardFields.All.Select(f => f.Key switch { "BolumKodu" => f with { Options = new CardOption[] { new("01", "01 · Merkez") } }, "DovizTuru" or "RaporlamaDovizTuru" => f with { Options = new CardOption[] { new("1", "TRY"), new("2", "USD"), new("3", "EUR"), new("5", "GBP") } }, _ => f }).ToArray(), new[] { "Kodu", "Adi", "Ulke", "BolumKodu" }, permissions, true, null, 2025, null, null);
        }
        // An existing row is checked against the scoped reader before any direct table read.
        if (id > 0) await AuthorizeRow(id, ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var schema = await Schema(connection, null, ct);
        // For a new card (id 0) the defaults are used instead of a database read, so there is no
        // 404 path.
        var original = id > 0 ? await Read(connection, null, id, schema, false, ct) : CustomerCardRules.Defaults();
        var required = await Required(ct);
        var modules = electronic.Read();
        var options = await Lookups(connection, ct);
        // A field becomes read-only when it is already marked so, when the company's dbo.Cariler
        // has no such column, or when the electronic module licence disables it. A lookup list
        // from the database replaces the static options.
        var fields = CustomerCardFields.All.Select(f => f with { ReadOnly = f.ReadOnly || !schema.ContainsKey(f.Key) || !CustomerElectronicRules.Enabled(f.Key, modules.Invoice, modules.DespatchAdvice), Options = options.GetValueOrDefault(f.Key) ?? f.Options }).ToArray();
        // Lookups keeps only the departments the user may use, so a user with exactly one allowed
        // department gets it pre-selected on new cards.
        if (mode == "new" && options.GetValueOrDefault("BolumKodu") is { Count: 1 } departments) original["BolumKodu"] = departments[0].Value;
        var people = await CustomerSalespersonList.Read(connection, null, menu.SirketNo, id, dbSettings.CommandTimeoutSeconds, ct);
        // Risk is read only for edit; other modes pass id 0. The year falls back to the calendar
        // year when no period is active. The salesperson list version lets Save detect concurrent
        // changes to that list.
        return new(id, mode, CustomerCardRules.Fingerprint(original), mode == "copy" ? CustomerCardRules.Copy(original) : original, fields, required, permissions, false, await CustomerFinancialReader.CardRisk(connection, menu.SirketNo, mode == "edit" ? id : 0, original.GetValueOrDefault("DovizTuru"), dbSettings.CommandTimeoutSeconds, ct), menu.AktifDonem ?? DateTime.Today.Year, people, CustomerSalespersonList.Version(people));
    }

    /// <summary>
    /// Chooses a year inside the limits set by ValidateYear and returns account totals. Modes other
    /// than edit get an empty build, because there are no movements yet.
    /// </summary>
    internal async Task<CustomerAccountTotals> Totals(string mode, int id, int? year, CancellationToken ct)
    {
        CustomerCardRules.ValidateMode(mode, id);
        CheckPermission(await Permissions(ct), mode);
        // Without Demo, a missing active period raises CompanySelectionRequiredException instead
        // of guessing a year.
        var current = Demo ? 2025 : menu.AktifDonem ?? throw new CompanySelectionRequiredException();
        var selected = year ?? current;
        CustomerAccountTotalsRules.ValidateYear(selected, current);
        if (Demo)
        {
            if (id > 0) DemoCustomerCards.Read(id);
            // Demo totals report 2025 as the only year in edit mode and no years otherwise.
            return DemoCustomerCards.AccountTotals(mode == "edit" ? id : 0, selected) with { Years = mode == "edit" ? new[] { 2025 } : Array.Empty<int>() };
        }
        if (id > 0) await AuthorizeRow(id, ct);
        if (mode != "edit") return CustomerAccountTotalsRules.Build(selected, current, Array.Empty<CustomerAccountBucket>());
        var access = await menu.CariYetkileriniYukleAsync(ct);
        // Movement-read permission is needed only for edit mode, because the earlier return covers
        // the other modes.
        if (!await ids.CanReadCustomerMovementsAsync(menu.AktifKullanici, ct)) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // Unrestricted users pass null for departments, so years are not filtered by department.
        var years = await CustomerFinancialReader.AccountYears(connection, menu.SirketNo, id, access.Unrestricted ? null : access.Departments, dbSettings.CommandTimeoutSeconds, ct);
        // Falls back from the selected year to the current year, then to the first listed year,
        // then to current. Example: years [2023, 2024], selected 2022, current 2025 gives 2023; an
        // empty list gives 2025.
        var bucketYear = years.Contains(selected) ? selected : years.Contains(current) ? current : years.FirstOrDefault(current);
        var buckets = await CustomerFinancialReader.AccountBuckets(connection, menu.SirketNo, id, bucketYear, access.Unrestricted ? null : access.Departments, dbSettings.CommandTimeoutSeconds, ct);
        return CustomerAccountTotalsRules.Build(bucketYear, current, buckets) with { Years = years };
    }

    /// <summary>
    /// Returns the code, name and fingerprint that Delete needs as its version. It refuses when id
    /// is not positive, when the Delete permission is missing, or when the card is not inactive.
    /// </summary>
    internal async Task<object> DeletePreview(int id, CustomerDeleteRules rules, CancellationToken ct)
    {
        if (id <= 0) throw new CardRuleException("Cari seçin.");
        if (!(await Permissions(ct)).Delete) throw new ErpAccessDeniedException();
        if (Demo)
        {
            var demo = DemoCustomerCards.Read(id);
            // Only the exact text "false" counts as inactive, so a missing or null Aktif value
            // blocks deletion.
            if (demo.GetValueOrDefault("Aktif") != "false") throw new CardRuleException("Aktif cari silinemez. Önce pasif yapın.", 409);
            return new { id, code = demo["Kodu"], name = demo["Adi"], version = CustomerCardRules.Fingerprint(demo) };
        }
        await AuthorizeRow(id, ct);
        rules.Current();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var schema = await Schema(connection, null, ct);
        var values = await Read(connection, null, id, schema, false, ct);
        // Read renders bit columns as "true" or "false", which is what makes this comparison work
        // for real rows.
        if (values.GetValueOrDefault("Aktif") != "false") throw new CardRuleException("Aktif cari silinemez. Önce pasif yapın.", 409);
        return new { id, code = values["Kodu"], name = values["Adi"], version = CustomerCardRules.Fingerprint(values) };
    }
    /// <summary>
    /// Deletes an inactive card whose fingerprint still equals the version from DeletePreview. All
    /// checks and deletes run in one serializable transaction.
    /// </summary>
    internal async Task Delete(DeleteCustomerCard input, CustomerDeleteRules rules, CancellationToken ct)
    {
        // A missing version is rejected up front, because the fingerprint check below needs one.
        if (input.Id <= 0 || string.IsNullOrEmpty(input.Version)) throw new CardRuleException("Silme isteği geçersiz.");
        if (!(await Permissions(ct)).Delete) throw new ErpAccessDeniedException();
        if (Demo) { DemoCustomerCards.Delete(input); return; }
        await AuthorizeRow(input.Id, ct);
        // The dependency list is captured before the transaction and then used for every blocker
        // query.
        var dependencies = rules.Current();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        var schema = await Schema(connection, null, ct);
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The locked read keeps the row from changing between the fingerprint check and the
        // delete.
        var values = await Read(connection, transaction, input.Id, schema, true, ct);
        // Any change since the preview alters the fingerprint and yields a 409, so the user must
        // preview again.
        if (CustomerCardRules.Fingerprint(values) != input.Version) throw new CardRuleException("Cari değişti. Yeniden kontrol edip silin.", 409);
        if (values.GetValueOrDefault("Aktif") != "false") throw new CardRuleException("Aktif cari silinemez. Önce pasif yapın.", 409);
        using var command = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = dbSettings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", input.Id); command.Parameters.AddWithValue("@company", menu.SirketNo);
        var blockers = new List<string>();
        // CariHareketleri by CariId is always checked first, ahead of the configured dependencies.
        foreach (var rule in dependencies.Prepend(new CustomerDeleteDependency("Cari hareket bağlantısı", "CariHareketleri", new[] { "CariId" })))
        {
            // Table and column names come from the dependency rules and are wrapped in brackets.
            // Example: columns [A, B] give WHERE [A]=@id OR [B]=@id. UPDLOCK,HOLDLOCK keeps new
            // references from appearing before commit.
            command.CommandText = "SELECT COUNT_BIG(*) FROM dbo.[" + rule.Table + "] WITH(UPDLOCK,HOLDLOCK) WHERE " + string.Join(" OR ", rule.Columns.Select(c => "[" + c + "]=@id"));
            var count = Convert.ToInt64(await command.ExecuteScalarAsync(ct));
            // Every blocking rule is collected with its count, so the user sees all blockers in
            // one message instead of only the first.
            if (count > 0) blockers.Add(rule.Label + ": " + count.ToString());
        }
        // A single 409 lists each blocker on its own line.
        if (blockers.Count > 0) throw new CardRuleException("Cari silinemez. Bağlı kayıtlar var:\n" + string.Join('\n', blockers), 409);
        // Rows in the three dependent tables are removed before the dbo.Cariler row, and only that
        // last delete is filtered by company.
        command.CommandText = "DELETE FROM dbo.CariPlasiyerYetkisi WHERE CariId=@id; DELETE FROM dbo.CariResimleri WHERE CariId=@id; DELETE FROM dbo.CariDokumanBelge WHERE CariId=@id; DELETE FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company;";
        await command.ExecuteNonQueryAsync(ct);
        var user = menu.AktifKullanici;
        // Module 2, program 0 and the card id are the same keys RecordInfo uses to list this
        // card's log entries.
        await ErpBusinessLog.Write(connection, transaction, dbSettings.CommandTimeoutSeconds, menu.SirketNo, user.Id, user.DisplayName, 2, 0, input.Id, "Cari hesabı sildi", false, ct, true, null, ErpBusinessLog.Card(values["Kodu"], values["Adi"], values.GetValueOrDefault("Aciklama")));
        // rules.Current is called again just before commit; its return value is not used.
        rules.Current();
        await transaction.CommitAsync(ct);
    }

    /// <summary>
    /// Returns the audit columns of the card and one page of its log entries. page must be between
    /// 1 and 100000, and search at most 100 characters.
    /// </summary>
    internal async Task<object> RecordInfo(int id, int page, string? search, CancellationToken ct)
    {
        if (id <= 0 || page is < 1 or > 100_000 || search?.Length > 100) throw new CardRuleException("Kayıt bilgisi sorgusu geçersiz.");
        if (Demo)
        {
            var d = DemoCustomerCards.Read(id);
            return new
            {
                createdBy = d.GetValueOrDefault("EkleyenKullaniciAdiSoyadi"),
                createdAt = d.GetValueOrDefault("EklemeZamani"),
                modifiedBy = d.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi"),
                modifiedAt = d.GetValueOrDefault("DuzeltmeZamani"),
                items = Array.Empty<object>(),
                total = 0,
                demo = true
            };
        }
        await AuthorizeRow(id, ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        using var metadata = new SqlCommand("SELECT EkleyenKullaniciAdiSoyadi,EklemeZamani,DuzeltenKullaniciAdiSoyadi,DuzeltmeZamani FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", connection) { CommandTimeout = dbSettings.CommandTimeoutSeconds };
        metadata.Parameters.AddWithValue("@id", id); metadata.Parameters.AddWithValue("@company", menu.SirketNo);
        object? createdBy, createdAt, modifiedBy, modifiedAt;
        await using (var reader = await metadata.ExecuteReaderAsync(ct))
        {
            // The metadata read is scoped by company; a missing row is a 404 rather than access
            // denied, because AuthorizeRow has already passed.
            if (!await reader.ReadAsync(ct)) throw new CardRuleException("Kayıt bulunamadı.", 404);
            createdBy = reader.IsDBNull(0) ? null : reader.GetValue(0); createdAt = reader.IsDBNull(1) ? null : reader.GetValue(1); modifiedBy = reader.IsDBNull(2) ? null : reader.GetValue(2); modifiedAt = reader.IsDBNull(3) ? null : reader.GetValue(3);
        }
        // An empty @search matches every entry. Otherwise CHARINDEX looks for the text inside
        // Header, Details and the user name, joined with spaces, with NULLs turned into empty
        // strings.
        using var command = new SqlCommand("SELECT COUNT(*) FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=2 AND ProgramNo=0 AND KayitId=@id AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N'')+N' '+COALESCE(CONVERT(nvarchar(max),KullaniciAdiSoyadi),N''))>0)", connection) { CommandTimeout = dbSettings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", menu.SirketNo); command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@search", search ?? "");
        var total = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        // Reuses the count query by swapping its exact "SELECT COUNT(*)" prefix for the column
        // list, so both queries share the same filter and parameters. Pages hold 50 rows, newest
        // first, with Id as the tie-breaker.
        command.CommandText = command.CommandText.Replace("SELECT COUNT(*)", "SELECT Id,Tarih,Header,Details,KullaniciAdiSoyadi") + " ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY";
        // Example: page 3 gives offset 100, so entries 101 to 150 are returned.
        command.Parameters.AddWithValue("@offset", (page - 1) * 50);
        var items = new List<object>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) items.Add(new { id = reader.GetInt32(0), date = reader.IsDBNull(1) ? (DateTime?)null : reader.GetDateTime(1), header = reader.IsDBNull(2) ? "" : reader.GetString(2), details = reader.IsDBNull(3) ? "" : reader.GetString(3), by = reader.IsDBNull(4) ? "" : reader.GetString(4) });
        return new { createdBy, createdAt, modifiedBy, modifiedAt, items, total, demo = false };
    }
    /// <summary>
    /// edit needs Edit, copy needs Copy, and any other mode needs Create. Callers validate the mode
    /// first.
    /// </summary>
    static void CheckPermission(CardPermissions p, string mode) { if (mode == "edit" ? !p.Edit : mode == "copy" ? !p.Copy : !p.Create) throw new ErpAccessDeniedException(); }
    async Task AuthorizeRow(int id, CancellationToken ct)
    {
        var rule = JsonSerializer.Serialize(new[] { new { field = "id", @operator = "eq", value = id.ToString() } });
        var page = await scope.ReadAsync(new(null, 1, 1, "all", "all", null, null, "code", false, null, null, null, rule, null, null, "usage", null, null), ct);
        if (page.Items.Count != 1) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Saves a new, copied or edited card. Hooks run inside the same transaction, Before ahead of
    /// the row read and After just before commit.
    /// </summary>
    internal async Task<CardSaveResult> Save(SaveCustomerCard input, CancellationToken ct, CustomerCardSaveHooks? hooks = null)
    {
        // Location values are normalized before any validation, so every later check sees the
        // normalized text.
        input = input with { Values = CustomerLocationRules.Normalize(input.Values) };
        // ValidateChanges inspects only the submitted values; the merged card is validated later
        // by ValidateValues.
        CustomerCardRules.ValidateMode(input.Mode, input.Id); CustomerCardRules.ValidateChanges(input.Values); CheckPermission(await Permissions(ct), input.Mode);
        if (Demo) return DemoCustomerCards.Save(input);
        var access = await menu.CariYetkileriniYukleAsync(ct);
        // An existing id must be visible through the scoped reader before it is read and locked.
        if (input.Id > 0) await AuthorizeRow(input.Id, ct);
        var required = await Required(ct);
        // The schema is read on the connection before the transaction starts, and Save uses that
        // one snapshot throughout.
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct); var schema = await Schema(connection, null, ct);
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        if (hooks is not null) await hooks.Before(connection, transaction, ct);
        // The original is reread with locks inside the transaction, so the version check and the
        // update see the same row.
        var original = input.Id > 0 ? await Read(connection, transaction, input.Id, schema, true, ct) : CustomerCardRules.Defaults();
        // Any positive id is checked, including copies, so copying from a stale view also fails
        // with 409.
        if (input.Id > 0)
        {
            // The stored row must be in scope before the merged values are tested, so an
            // out-of-scope card cannot be edited into scope.
            AssertScope(original, access);
            if (input.Version != CustomerCardRules.Fingerprint(original)) throw new CardRuleException("Cari başka bir işlemde değişti. Yeniden açıp kontrol edin.", 409);
        }
        var oldPeople = await CustomerSalespersonList.Read(connection, transaction, menu.SirketNo, input.Id, dbSettings.CommandTimeoutSeconds, ct);
        // The salesperson list version is compared only when a new list is submitted for an
        // existing card.
        if (input.AuthorizedSalespeople is not null && input.Id > 0 && input.SalespeopleVersion != CustomerSalespersonList.Version(oldPeople)) throw new CardRuleException("Yetkili Satış Tems(Plasiyer) listesi değişti. Cariyi yeniden açın.", 409);

        // Copy mode starts from CustomerCardRules.Copy of the original; other modes start from a
        // clone, so the original stays intact for later comparisons.
        var values = input.Mode == "copy" ? CustomerCardRules.Copy(original) : new(original);
        // Each submitted pair overwrites the merged value, including with null.
        foreach (var pair in input.Values) values[pair.Key] = pair.Value;
        // In edit mode only the submitted keys are passed to ValidateValues, and the merged card
        // must still fall inside the user's scope.
        CustomerCardRules.ValidateValues(values, required, input.Mode == "edit" ? input.Values.Keys : null); AssertScope(values, access);
        CustomerCardRules.ValidateTypeTransition(input.Mode, original, values);
        var warnings = new List<string>();
        // A warning rather than an error; CustomerCardRules.Confirm decides later whether the
        // client acknowledged it.
        if (string.IsNullOrWhiteSpace(values.GetValueOrDefault("VergiNo")) && string.IsNullOrWhiteSpace(values.GetValueOrDefault("TckNo"))) warnings.Add("missing-tax-id");
        // Under the serializable transaction, UPDLOCK,HOLDLOCK also locks the code's key range, so
        // a concurrent save cannot claim the same code before this one commits.
        using (var check = new SqlCommand("SELECT COUNT(*) FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND CariId<>@id", connection, transaction) { CommandTimeout = dbSettings.CommandTimeoutSeconds })
        {
            // In new and copy modes @id is 0, so every existing row with the code counts; in edit
            // mode the card itself is excluded.
            check.Parameters.AddWithValue("@company", menu.SirketNo); check.Parameters.AddWithValue("@code", values["Kodu"]); check.Parameters.AddWithValue("@id", input.Mode == "edit" ? input.Id : 0);
            if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) > 0) throw new CardRuleException("Cari kodu başka bir kartta kullanılıyor.", 409);
            if (input.Mode != "edit")
            {
                // The command is reused, so @name joins the existing parameters. A matching name
                // only adds a warning.
                check.CommandText = "SELECT COUNT(*) FROM dbo.Cariler WHERE SirketKodu=@company AND Adi=@name"; check.Parameters.AddWithValue("@name", values["Adi"]);
                if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) > 0) warnings.Add("duplicate-name");
                if (!warnings.Contains("missing-tax-id"))
                {
                    // Blank and NULL compare as equal. Example: VergiNo "123" with an empty TckNo
                    // matches rows whose TckNo is NULL or an empty string.
                    check.CommandText = "SELECT COUNT(*) FROM dbo.Cariler WHERE SirketKodu=@company AND COALESCE(VergiNo,N'')=@tax AND COALESCE(TckNo,N'')=@national";
                    check.Parameters.AddWithValue("@tax", values.GetValueOrDefault("VergiNo") ?? ""); check.Parameters.AddWithValue("@national", values.GetValueOrDefault("TckNo") ?? "");
                    if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) > 0) warnings.Add("duplicate-tax-id");
                }
            }
        }
        // Confirm receives every warning collected above together with the client's
        // acknowledgements.
        CustomerCardRules.Confirm(warnings, input.Acknowledgements);

        // Edit writes only the submitted keys. New and copy write every merged value whose field
        // exists in CustomerCardFields and is not read-only.
        var changes = input.Mode == "edit" ? new(input.Values) : values.Where(p => CustomerCardFields.All.Any(f => f.Key == p.Key && !f.ReadOnly)).ToDictionary(p => p.Key, p => p.Value);
        // When an edit changes Kodu, the previous code is stored in OncekiKodu.
        if (input.Mode == "edit" && values["Kodu"] != original["Kodu"]) changes["OncekiKodu"] = original["Kodu"];
        // New and copied cards clear the accounting and previous-code columns and are stamped with
        // the active company.
        if (input.Mode != "edit") { changes["MuhasebeKodu"] = ""; changes["MuhasebeNazimHesap"] = ""; changes["OncekiKodu"] = ""; changes["SirketKodu"] = menu.SirketNo; }
        var module = electronic.Read();
        // Demand receives only the submitted keys, while MapScenarios may add entries to changes
        // using the merged values.
        CustomerElectronicRules.Demand(input.Values.Keys, module.Invoice, module.DespatchAdvice); CustomerElectronicRules.MapScenarios(changes, values);
        // Each label column is refreshed only when its code column is being written. Example: a
        // changed SektorKodu also writes SektorAdi.
        foreach (var label in new[] { ("KullanimTuru", "KullanimAdi"), ("SektorKodu", "SektorAdi"), ("OdemeTipi", "OdemeTipiYazi") })
            if (changes.ContainsKey(label.Item1)) changes[label.Item2] = CustomerCardRules.OptionLabel(label.Item1, values.GetValueOrDefault(label.Item1));
        var user = menu.AktifKullanici; var prefix = input.Mode == "edit" ? "Duzelten" : "Ekleyen";
        // Edit fills the Duzelten columns and the other modes the Ekleyen columns, and the display
        // name gets a " · Web App" suffix.
        changes[$"{prefix}KullaniciId"] = user.Id.ToString(); changes[$"{prefix}KullaniciAdiSoyadi"] = user.DisplayName + " · Web App";
        // Local time in round-trip "O" format, which AddParameter parses back with DateTime.Parse
        // when the column is a date type.
        changes[input.Mode == "edit" ? "DuzeltmeZamani" : "EklemeZamani"] = DateTime.Now.ToString("O", CultureInfo.InvariantCulture);
        // Runs after the label and audit entries are added, because it checks only lookup keys
        // present in changes.
        await ValidateLookups(connection, transaction, values, changes, access, ct);
        // Uses the same (2, 210) numbering keys as Numbers, with the card's department and code;
        // the final flag is true outside edit mode.
        await ErpNumbering.ConsumeSelection(connection, transaction, new(menu.SirketNo, user.Id, values.GetValueOrDefault("BolumKodu") ?? "", 2, 210), input.NumberMode, input.NumberTemplateId, values["Kodu"], input.Mode != "edit", ct);
        // The template id is stored only when the column exists in this company's schema.
        if (input.NumberMode == "dynamic" && schema.ContainsKey("DinamikNumaraSablonuId")) changes["DinamikNumaraSablonuId"] = input.NumberTemplateId.ToString(CultureInfo.InvariantCulture);
        using var command = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = dbSettings.CommandTimeoutSeconds };
        var names = new List<string>();
        foreach (var pair in changes)
        {
            // Keys missing from the schema are dropped, unless the client itself sent a non-empty
            // value for them, which is then an error.
            if (!schema.TryGetValue(pair.Key, out var column)) { if (input.Values.ContainsKey(pair.Key) && !string.IsNullOrEmpty(pair.Value)) throw new CardRuleException(pair.Key + " bu şirket şemasında bulunmuyor."); continue; }
            // Parameters are named @p0, @p1 and so on, in the order of names, which the UPDATE and
            // INSERT text below both rely on.
            names.Add(pair.Key); AddParameter(command, "@p" + (names.Count - 1).ToString(), pair.Value, column);
        }
        // For inserts, every non-nullable column without identity, computed or default status, and
        // other than timestamp, must receive a value; otherwise a 409 names it.
        if (input.Mode != "edit") foreach (var column in schema.Values.Where(c => !c.Nullable && !c.Identity && !c.Generated && !c.Default && c.Type is not "timestamp")) if (!names.Contains(column.Name)) throw new CardRuleException("Şema zorunlu alanı henüz desteklenmiyor: " + column.Name, 409);
        var saved = input.Id;
        if (input.Mode == "edit")
        {
            command.Parameters.AddWithValue("@id", saved); command.Parameters.AddWithValue("@scope", menu.SirketNo);
            command.CommandText = $"UPDATE dbo.Cariler SET {string.Join(',', names.Select((n, i) => $"[{n}]=@p{i}"))} WHERE CariId=@id AND SirketKodu=@scope";
            // The update is limited to the card id and company and must affect exactly one row.
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Cari kaydedilemedi.", 409);
        }
        else
        {
            command.CommandText = $"INSERT INTO dbo.Cariler ({string.Join(',', names.Select(n => "[" + n + "]"))}) OUTPUT INSERTED.CariId VALUES ({string.Join(',', names.Select((_, i) => $"@p{i}"))})";
            // OUTPUT INSERTED.CariId returns the new identity, which becomes the saved id for
            // logging and the salesperson list.
            saved = Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        }
        await ErpBusinessLog.Write(connection, transaction, dbSettings.CommandTimeoutSeconds, menu.SirketNo, user.Id, user.DisplayName, 2, 0, saved, input.Mode == "edit" ? "Cari Hesap Düzeltti" : "Cari Hesap Ekledi", input.Mode != "edit", ct, false, null, ErpBusinessLog.Card(values.GetValueOrDefault("Kodu"), values.GetValueOrDefault("Adi")));
        // The list is saved when one is submitted or PlasiyerId is edited. A PlasiyerId that does
        // not parse becomes 0, and without a submitted list the old list is written back.
        if (input.AuthorizedSalespeople is not null || input.Values.ContainsKey("PlasiyerId")) await CustomerSalespersonList.Save(connection, transaction, menu.SirketNo, saved, int.TryParse(values.GetValueOrDefault("PlasiyerId"), out var p) ? p : 0, input.AuthorizedSalespeople ?? oldPeople, dbSettings.CommandTimeoutSeconds, ct);
        var receipt = new CardSaveResult(saved, values["Kodu"]);
        // After runs before commit; if it throws, the transaction is disposed uncommitted and
        // SqlTransaction rolls it back.
        if (hooks is not null) await hooks.After(connection, transaction, receipt, ct);
        await transaction.CommitAsync(ct); return receipt;
    }
    /// <summary>
    /// Throws ErpAccessDeniedException when the values fall outside the user's scope. An empty
    /// YetkiKodu or BolumKodu passes those two checks, but Turu must always parse as a short that
    /// is not hidden. Example: BolumKodu "02" with Departments {"01"} is denied.
    /// </summary>
    void AssertScope(IReadOnlyDictionary<string, string> values, CustomerAccess access)
    {
        if (access.Unrestricted) return;
        var code = values.GetValueOrDefault("YetkiKodu") ?? ""; var department = values.GetValueOrDefault("BolumKodu") ?? "";
        if ((code != "" && !access.Codes.Contains(code)) || (department != "" && !access.Departments.Contains(department)) || !short.TryParse(values.GetValueOrDefault("Turu"), out var type) || access.HiddenTypes.Contains(type)) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Required keys are the fixed four plus each MandatorySettings value whose company flag column
    /// exists, is not NULL and is true. Distinct drops repeats. A missing company row is treated as
    /// access denied.
    /// </summary>
    async Task<IReadOnlyList<string>> Required(CancellationToken ct)
    {
        using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var command = new SqlCommand("SELECT * FROM dbo.Sirketler WHERE ID=@id", connection) { CommandTimeout = dbSettings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", menu.AktifSirket.Id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new ErpAccessDeniedException();
        var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToHashSet();
        return new[] { "Kodu", "Adi", "Ulke", "BolumKodu" }.Concat(CustomerCardFields.MandatorySettings.Where(p => names.Contains(p.Key) && reader[p.Key] is not DBNull && Convert.ToBoolean(reader[p.Key])).Select(p => p.Value)).Distinct().ToArray();
    }

    /// <summary>
    /// Column metadata for dbo.Cariler, keyed case-insensitively so card field keys match
    /// regardless of case. The type name comes through user_type_id; max_length is a smallint,
    /// hence GetInt16.
    /// </summary>
    internal static async Task<Dictionary<string, Column>> Schema(SqlConnection connection, SqlTransaction? transaction, CancellationToken ct)
    {
        using var command = new SqlCommand("SELECT c.name,t.name,c.max_length,c.precision,c.scale,c.is_nullable,c.is_identity,c.default_object_id,c.is_computed FROM sys.columns c JOIN sys.types t ON t.user_type_id=c.user_type_id WHERE c.object_id=OBJECT_ID(N'dbo.Cariler')", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new Dictionary<string, Column>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(ct)) { var name = reader.GetString(0); result[name] = new(name, reader.GetString(1), reader.GetInt16(2), reader.GetByte(3), reader.GetByte(4), reader.GetBoolean(5), reader.GetBoolean(6), reader.GetInt32(7) != 0, reader.GetBoolean(8)); }
        return result;
    }
    /// <summary>
    /// Returns the card as text, limited to card fields that exist in the schema. locked adds
    /// UPDLOCK,HOLDLOCK for use inside transactions, and a missing row raises a 404 rule error.
    /// </summary>
    async Task<Dictionary<string, string?>> Read(SqlConnection connection, SqlTransaction? transaction, int id, Dictionary<string, Column> schema, bool locked, CancellationToken ct)
    {
        var fields = CustomerCardFields.All.Select(f => f.Key).Where(schema.ContainsKey).ToArray();
        using var command = new SqlCommand($"SELECT {string.Join(',', fields.Select(n => "[" + n + "]"))} FROM dbo.Cariler {(locked ? "WITH(UPDLOCK,HOLDLOCK)" : "")} WHERE CariId=@id AND SirketKodu=@company", connection, transaction) { CommandTimeout = dbSettings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@company", menu.SirketNo);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new CardRuleException("Cari bulunamadı.", 404);
        var result = new Dictionary<string, string?>();
        // Bits become "true" or "false", dates become yyyy-MM-dd with the time dropped, and other
        // values use invariant text. Fingerprints are computed from this form, so changing it
        // changes every version string.
        for (var i = 0; i < fields.Length; i++) result[fields[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i) switch { bool b => b ? "true" : "false", DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), var v => Convert.ToString(v, CultureInfo.InvariantCulture) };
        return result;
    }
    /// <summary>
    /// Binds one text value as a typed parameter based on the column metadata; unlisted SQL types
    /// are rejected with a rule error.
    /// </summary>
    static void AddParameter(SqlCommand command, string name, string? raw, Column column)
    {
        // text and ntext are bound as varchar(max) and nvarchar(max).
        if (column.Type is "text" or "ntext") column = column with { Type = column.Type == "ntext" ? "nvarchar" : "varchar", Length = -1 };
        var type = column.Type switch { "nvarchar" => SqlDbType.NVarChar, "varchar" => SqlDbType.VarChar, "nchar" => SqlDbType.NChar, "char" => SqlDbType.Char, "int" => SqlDbType.Int, "smallint" => SqlDbType.SmallInt, "tinyint" => SqlDbType.TinyInt, "bigint" => SqlDbType.BigInt, "bit" => SqlDbType.Bit, "decimal" or "numeric" => SqlDbType.Decimal, "money" => SqlDbType.Money, "datetime" => SqlDbType.DateTime, "datetime2" => SqlDbType.DateTime2, "date" => SqlDbType.Date, "float" => SqlDbType.Float, var v => throw new CardRuleException("Alan veri türü desteklenmiyor: " + column.Name) };
        var parameter = command.Parameters.Add(name, type); object? value = raw;
        // Length is in bytes, so n-types are halved. Example: nvarchar(50) has max_length 100,
        // giving size 50, so a 51-character value is rejected. Strings keep empty text instead of
        // becoming NULL.
        if (type is SqlDbType.Char or SqlDbType.NChar or SqlDbType.NVarChar or SqlDbType.VarChar) { var size = column.Length < 0 ? -1 : column.Length / (column.Type.StartsWith('n') ? 2 : 1); parameter.Size = size; if (raw?.Length > size && size >= 0) throw new CardRuleException($"{column.Name} en fazla {size} karakter olabilir."); }
        else if (string.IsNullOrWhiteSpace(raw)) value = null; else try { value = type switch { SqlDbType.Bit => bool.Parse(raw), SqlDbType.Int => int.Parse(raw, CultureInfo.InvariantCulture), SqlDbType.SmallInt => short.Parse(raw, CultureInfo.InvariantCulture), SqlDbType.TinyInt => byte.Parse(raw, CultureInfo.InvariantCulture), SqlDbType.BigInt => long.Parse(raw, CultureInfo.InvariantCulture), SqlDbType.Decimal or SqlDbType.Money => decimal.Parse(raw, CultureInfo.InvariantCulture), SqlDbType.Float => double.Parse(raw, CultureInfo.InvariantCulture), _ => DateTime.Parse(raw, CultureInfo.InvariantCulture) }; } catch (FormatException) { throw new CardRuleException(column.Name + " değeri geçersiz."); } catch (OverflowException) { throw new CardRuleException(column.Name + " değeri sınır dışında."); }
        // Decimal values are rounded away from zero to the column scale, capped at 28. Example:
        // scale 2 turns 1.005 into 1.01. A null for a non-nullable column is rejected, and
        // otherwise null is sent as DBNull.
        if (type == SqlDbType.Decimal) { parameter.Precision = column.Precision; parameter.Scale = column.Scale; if (value is decimal d) value = decimal.Round(d, Math.Min(28, (int)column.Scale), MidpointRounding.AwayFromZero); }
        if (value is null && !column.Nullable) throw new CardRuleException(column.Name + " boş bırakılamaz."); parameter.Value = value ?? DBNull.Value;
    }
    /// <summary>
    /// Each entry is a card key, the lookup table, the value column and the label column; Lookups
    /// and ValidateLookups both read this list.
    /// </summary>
    static readonly (string Key, string Table, string Number, string Name)[] LookupTables = { ("DovizTuru", "Dovizturleri", "DovizTuru", "MerkezBankasıKodu"), ("RaporlamaDovizTuru", "Dovizturleri", "DovizTuru", "MerkezBankasıKodu"), ("PlasiyerId", "Plasiyer", "PlasiyerId", "Adi"), ("ProjeId", "ProjeKodlari", "Id", "Adi"), ("BayiClientId", "BayiClientTanimlari", "Id", "Adi") };
    /// <summary>
    /// Builds the option lists that Load merges into the card fields. Lookup tables are filtered by
    /// company only when they have SirketKodu, while the four region and group tables are always
    /// filtered.
    /// </summary>
    async Task<Dictionary<string, IReadOnlyList<CardOption>>> Lookups(SqlConnection connection, CancellationToken ct)
    {
        var result = new Dictionary<string, IReadOnlyList<CardOption>>();
        foreach (var item in LookupTables)
        {
            var hasCompany = await HasColumn(connection, null, item.Table, "SirketKodu", ct);
            using var command = new SqlCommand($"SELECT CONVERT(nvarchar(100),[{item.Number}]),CONVERT(nvarchar(300),[{item.Name}]) FROM dbo.[{item.Table}] {(hasCompany ? "WHERE SirketKodu=@company" : "")} ORDER BY [{item.Number}]", connection) { CommandTimeout = dbSettings.CommandTimeoutSeconds };
            command.Parameters.AddWithValue("@company", menu.SirketNo);
            var rows = new List<CardOption>(); await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) rows.Add(new(reader.GetString(0), reader.IsDBNull(1) ? reader.GetString(0) : reader.GetString(1)));
            result[item.Key] = rows;
        }
        foreach (var item in new[] { ("BolgeKodu", "CariBolgeTanimlari"), ("AltBolgeKodu", "CariAltBolgeTanimlari"), ("GrupKodu", "CariGruplari"), ("AltGrupKodu", "CariAltGruplari") })
        {
            using var command = new SqlCommand($"SELECT [{item.Item1}],Adi FROM dbo.[{item.Item2}] WHERE SirketKodu=@company ORDER BY [{item.Item1}]", connection) { CommandTimeout = dbSettings.CommandTimeoutSeconds };
            command.Parameters.AddWithValue("@company", menu.SirketNo);
            var rows = new List<CardOption>(); await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) if (!reader.IsDBNull(0)) rows.Add(new(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty, reader.IsDBNull(1) ? string.Empty : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty));
            result[item.Item1] = rows;
        }
        var access = await menu.CariYetkileriniYukleAsync(ct);
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        using var departments = new SqlCommand("SELECT BolumKodu,Adi FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", system) { CommandTimeout = dbSettings.CommandTimeoutSeconds }; departments.Parameters.AddWithValue("@company", menu.SirketNo);
        var options = new List<CardOption>(); await using var departmentReader = await departments.ExecuteReaderAsync(ct);
        // Departments come from the system database, and restricted users see only their own.
        // Example label: "01 · " followed by the name.
        while (await departmentReader.ReadAsync(ct)) { var value = Convert.ToString(departmentReader.GetValue(0)) ?? ""; if (access.Unrestricted || access.Departments.Contains(value)) options.Add(new(value, value + " · " + Convert.ToString(departmentReader.GetValue(1)))); }
        // YetkiKodu options are the user's own codes, each used as both value and label.
        result["BolumKodu"] = options; result["YetkiKodu"] = access.Codes.Select(c => new CardOption(c, c)).ToArray();
        return result;
    }
    /// <summary>
    /// Checks each lookup key being written against its table, then the department on the system
    /// database.
    /// </summary>
    async Task ValidateLookups(SqlConnection connection, SqlTransaction transaction, IReadOnlyDictionary<string, string> values, IReadOnlyDictionary<string, string> changes, CustomerAccess access, CancellationToken ct)
    {
        foreach (var item in LookupTables)
            if (changes.ContainsKey(item.Key) && !string.IsNullOrWhiteSpace(values.GetValueOrDefault(item.Key)))
            {
                var hasCompany = await HasColumn(connection, transaction, item.Table, "SirketKodu", ct);
                using var command = new SqlCommand($"SELECT COUNT(*) FROM dbo.[{item.Table}] WHERE [{item.Number}]=@value {(hasCompany ? "AND SirketKodu=@company" : "")}", connection, transaction);
                command.Parameters.AddWithValue("@value", values[item.Key]); command.Parameters.AddWithValue("@company", menu.SirketNo);
                // The count must be exactly one, so a missing value, or one that appears twice in
                // the table, is rejected.
                if (Convert.ToInt32(await command.ExecuteScalarAsync(ct)) != 1) throw new CardRuleException(item.Key + " seçimi geçersiz.");
            }
        if (changes.ContainsKey("BolumKodu")) { using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct); using var departments = new SqlCommand("SELECT COUNT(*) FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@code", system) { CommandTimeout = dbSettings.CommandTimeoutSeconds }; departments.Parameters.AddWithValue("@company", menu.SirketNo); departments.Parameters.AddWithValue("@code", values.GetValueOrDefault("BolumKodu") ?? ""); if (Convert.ToInt32(await departments.ExecuteScalarAsync(ct)) == 0) throw new CardRuleException("Şube / bölüm seçimi geçersiz."); }
        // Runs even when BolumKodu is not being changed. A restricted user can save only cards
        // whose department, including an empty one, is in their own list.
        if (!access.Unrestricted && values.TryGetValue("BolumKodu", out var department) && !access.Departments.Contains(department ?? "")) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Looks up the column in sys.columns for dbo.&lt;table&gt;; the table name is passed as a
    /// parameter to OBJECT_ID.
    /// </summary>
    static async Task<bool> HasColumn(SqlConnection connection, SqlTransaction? transaction, string table, string column, CancellationToken ct)
    {
        using var command = new SqlCommand("SELECT COUNT(*) FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND name=@column", connection, transaction);
        command.Parameters.AddWithValue("@table", "dbo." + table); command.Parameters.AddWithValue("@column", column);
        return Convert.ToInt32(await command.ExecuteScalarAsync(ct)) > 0;
    }

    /// <summary>
    /// Reads the electronic invoice or despatch labels for a tax number. Kind "invoice" is checked
    /// against the Efatura licence key, and any other kind against EIrsaliye.
    /// </summary>
    internal async Task<object> ElectronicLabels(CustomerElectronicLabelQuery input, CancellationToken ct)
    {
        CustomerCardRules.ValidateMode(input.Mode, input.Id); CheckPermission(await Permissions(ct), input.Mode);
        if (input.Id > 0 && !Demo) await AuthorizeRow(input.Id, ct);
        CustomerElectronicRules.Table(input.Kind, input.Type);
        var tax = CustomerElectronicRules.Tax(input.VergiNo, input.TckNo);
        var module = Demo ? (Invoice: true, DespatchAdvice: true) : electronic.Read(); CustomerElectronicRules.Demand(new[] { input.Kind == "invoice" ? "Efatura" : "EIrsaliye" }, module.Invoice, module.DespatchAdvice);
        // Demo returns one fabricated label on example.test and marks it read-only.
        if (Demo) return new { labels = new[] { new { name = $"urn:mail:demo-{input.Kind}-{input.Type.ToLowerInvariant()}@example.test" } }, readOnly = true };
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await ElectronicLabelStore.Read(connection, tax, input.Kind, input.Type, dbSettings.CommandTimeoutSeconds, ct);
    }
    /// <summary>
    /// Unlike ContextScopeValues, null and DBNull both become empty strings here, so missing
    /// YetkiKodu or BolumKodu values pass those scope checks.
    /// </summary>
    static Dictionary<string, string> MenuScopeValues(Dictionary<string, object?> row) => row.ToDictionary(p => p.Key, p => Convert.ToString(p.Value, CultureInfo.InvariantCulture));
    /// <summary>
    /// Secret is true for admins or when GizliBelgeKullanimi is true. Money is visible unless a
    /// non-admin has the hiding flag, and money=true demands that it be visible.
    /// </summary>
    async Task<(bool Secret, bool Money)> MenuVisibility(bool money, CancellationToken ct)
    {
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var user = menu.AktifKullanici;
        var rows = await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", dbSettings.CommandTimeoutSeconds, ct, ("@id", user.Id));
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var moneyVisible = user.Admin || row["DigerYetkiFiyatTutarsalAlanlarKapali"] is not true;
        if (money && !moneyVisible) throw new ErpAccessDeniedException();
        return (user.Admin || row["GizliBelgeKullanimi"] is true, moneyVisible);
    }
    /// <summary>
    /// Pays a single installment: it writes a cash voucher, records the payment and returns the
    /// posted receipt, all in one serializable transaction.
    /// </summary>
    internal async Task<object> MenuPay(CustomerInstallmentPayment input, CashService cash, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda ödeme yapılamaz.", 409);
        if (input.Voucher is null) throw new ArgumentException("Kasa fişini kontrol edin.");
        await AuthorizeRow(input.CustomerId, ct); var access = await menu.CariYetkileriniYukleAsync(ct);
        if (!await ids.CanReadCustomerMovementsAsync(menu.AktifKullanici, ct)) throw new ErpAccessDeniedException();
        // Cash write permission and money visibility are both required before any connection to
        // the company database is opened.
        var context = await cash.WriteContext("Ekle", ct); var hidden = await MenuVisibility(true, ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = new CustomerMenuStore(connection, tx, menu.SirketNo, dbSettings.CommandTimeoutSeconds, access, hidden.Secret);
        var card = await store.Customer(input.CustomerId, ct); AssertScope(MenuScopeValues(card), access);
        // The installment must belong to this customer's installments list; an unknown id is
        // treated as denied.
        var row = (await store.Read(input.CustomerId, "installments", ct)).SingleOrDefault(r => Convert.ToInt32(r["id"]) == input.Id) ?? throw new ErpAccessDeniedException();
        if (input.Version != Convert.ToString(row["version"])) throw new CardRuleException("Taksit değişti. Yenileyip tekrar deneyin.", 409);
        // A missing key or a null value counts as 0.
        decimal N(string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);
        if (N("KalanTutar") <= 0) throw new CardRuleException("Taksit zaten kapanmış.", 409);
        // Debt installments make voucher type 1 and others type 2. The rate applies only when the
        // currency id is greater than 1. Example: currency 2, rate 30.5, amount 100 records 100
        // and 3050.
        var type = N("Borc") > 0 ? 1 : 2; var rate = N("DovizTuru") > 1 ? N("DovizKuru") : 1;
        var description = (type == 1 ? "Taksit Tahsilatı " : "Taksit Ödemesi ") + Convert.ToString(row["TaksitNo"]);
        // The client voucher is kept for its other fields, but id, type, customer, department,
        // currency, salesperson, texts and the hidden flag come from the installment row.
        var voucher = input.Voucher with
        {
            Id = 0, Type = type, CustomerId = input.CustomerId, Department = Convert.ToString(row["BolumKodu"]) ?? "", CurrencyId = (int)N("DovizTuru"), Rate = rate, SalespersonId = (int)N("PlasiyerId"), Description = $"{description} ( {Convert.ToString(card["Adi"])} )", ExtraDescription = Convert.ToString(row["Aciklama"]) + " Taksidi ", DocumentNumber = Convert.ToString(row["BelgeNo"]) ?? "", SpecialCode = description, Status = 0, Hidden = (row.GetValueOrDefault("GizliBelge") as bool?) ?? false, QuickEntry = true
        };
        var documents = new CashDocumentStore(connection, context, dbSettings.CommandTimeoutSeconds, () => { });
        var transactionId = await documents.SaveInTransaction(voucher, tx, ct);
        // A NULL AmbarId is passed as -1.
        await store.RecordPayment(input.Id, transactionId, voucher.Amount, voucher.Amount * rate, Convert.ToInt32(row["AmbarId"] ?? -1), ct);
        // The receipt is read inside the transaction before commit.
        var receipt = await FinancialPostSaveReader.Cash(connection, tx, context, transactionId, true, dbSettings.CommandTimeoutSeconds, ct); await tx.CommitAsync(ct); return receipt;
    }
    /// <summary>
    /// Reads one of four menu lists for a customer. installments and debts also need movement
    /// permission and visible money.
    /// </summary>
    internal async Task<object> MenuRead(int customer, string mode, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Bu işlem için ERP bağlantısı ve şirket seçimi gerekir.", 409);
        if (mode is not ("installments" or "debts" or "deposits" or "b2b")) throw new ArgumentException("Cari işlem türü geçersiz.");
        await AuthorizeRow(customer, ct); var access = await menu.CariYetkileriniYukleAsync(ct);
        if (mode is "installments" or "debts" && !await ids.CanReadCustomerMovementsAsync(menu.AktifKullanici, ct)) throw new ErpAccessDeniedException();
        var hidden = await MenuVisibility(mode is "installments" or "debts", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = new CustomerMenuStore(connection, tx, menu.SirketNo, dbSettings.CommandTimeoutSeconds, access, hidden.Secret);
        var card = await store.Customer(customer, ct); AssertScope(MenuScopeValues(card), access);
        var summary = new { id = customer, code = card.GetValueOrDefault("Kodu"), name = card.GetValueOrDefault("Adi"), email = card.GetValueOrDefault("Email") };
        object result;
        if (mode == "b2b") result = new { summary, warehouses = await store.Warehouses(ct) };
        else { var rows = await store.Read(customer, mode, ct); if (mode == "deposits" && !hidden.Money) foreach (var row in rows) { row.Remove("Fiyat"); row.Remove("ToplamTutar"); } result = new { summary, rows, moneyVisible = hidden.Money }; }
        // Even a read commits its serializable transaction, which releases the locks taken by the
        // store.
        await tx.CommitAsync(ct); return result;
    }
    /// <summary>
    /// Writes a note, adds a deposit or deletes a deposit, then logs it in the same transaction.
    /// Only "note" needs movement permission and visible money.
    /// </summary>
    internal async Task<object> MenuWrite(CustomerMenuWrite input, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda kayıt işlemi yapılamaz.", 409);
        if (input.Action is not ("note" or "deposit-add" or "deposit-delete")) throw new ArgumentException("Cari işlem türü geçersiz.");
        await AuthorizeRow(input.CustomerId, ct); var access = await menu.CariYetkileriniYukleAsync(ct);
        if (input.Action == "note" && !await ids.CanReadCustomerMovementsAsync(menu.AktifKullanici, ct)) throw new ErpAccessDeniedException();
        var hidden = await MenuVisibility(input.Action == "note", ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = new CustomerMenuStore(connection, tx, menu.SirketNo, dbSettings.CommandTimeoutSeconds, access, hidden.Secret);
        var card = await store.Customer(input.CustomerId, ct); AssertScope(MenuScopeValues(card), access);
        // A missing active department is passed as an empty string.
        var id = await store.Write(input, menu.BolumNo ?? "", ct);
        var user = menu.AktifKullanici;
        // The log text and the two flags are chosen by action; the entry is keyed to the id the
        // store returned.
        await ErpBusinessLog.Write(connection, tx, dbSettings.CommandTimeoutSeconds, menu.SirketNo, user.Id, user.DisplayName, 2, 0, id, input.Action switch { "note" => "Taksit açıklaması değiştirildi", "deposit-add" => "Depozito hareketi eklendi", _ => "Depozito hareketi silindi" }, input.Action == "deposit-add", ct, input.Action == "deposit-delete", null, $"{store.AuditDetails} · {ErpBusinessLog.Fields(("Cari", ErpBusinessLog.RecordName(card["Kodu"], card["Adi"])))}");
        await tx.CommitAsync(ct); return new { id, supported = true };
    }
    /// <summary>
    /// Creates a B2B user for a customer. All four text fields must be present, the price order
    /// must be 1 to 5 and the stock view 1 to 3.
    /// </summary>
    internal async Task<object> MenuB2bCreate(CustomerB2bCreate input, LegacyPasswordVerifier passwords, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda B2B kullanıcısı oluşturulamaz.", 409);
        if (input.Code is null || input.Password is null || input.Name is null || input.Warehouse is null) throw new ArgumentException("B2B kullanıcı alanlarını kontrol edin.");
        await AuthorizeRow(input.CustomerId, ct); var access = await menu.CariYetkileriniYukleAsync(ct);
        if (input.PriceOrder is < 1 or > 5 || input.StockView is < 1 or > 3) throw new ArgumentException("Fiyat sırası veya stok görünümü geçersiz.");
        // The password is encoded before the transaction opens; the store is created with secret
        // visibility false.
        var encoded = passwords.Encode(input.Code, input.Password);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = new CustomerMenuStore(connection, tx, menu.SirketNo, dbSettings.CommandTimeoutSeconds, access, false);
        var card = await store.Customer(input.CustomerId, ct); AssertScope(MenuScopeValues(card), access);
        var id = await store.CreateB2b(input, encoded, card, ct);
        var user = menu.AktifKullanici;
        // This log entry uses module 43 instead of the card module 2.
        await ErpBusinessLog.Write(connection, tx, dbSettings.CommandTimeoutSeconds, menu.SirketNo, user.Id, user.DisplayName, 43, 0, id, "B2B kullanıcısı eklendi", true, ct, false, null, ErpBusinessLog.Card(input.Code, input.Name));
        await tx.CommitAsync(ct); return new { id, supported = true };
    }
    /// <summary>
    /// Lists number templates for the card's department, using the same (2, 210) keys that Save
    /// consumes. Restricted users may ask only for their own departments.
    /// </summary>
    internal async Task<ErpNumberOption[]> Numbers(string mode, int id, string department, CancellationToken ct)
    {
        CustomerCardRules.ValidateMode(mode, id); CheckPermission(await Permissions(ct), mode);
        if (Demo) return Array.Empty<ErpNumberOption>();
        if (id > 0) await AuthorizeRow(id, ct);
        var access = await menu.CariYetkileriniYukleAsync(ct);
        if (!access.Unrestricted && !access.Departments.Contains(department)) throw new ErpAccessDeniedException();
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await ErpNumbering.Read(connection, null, new(menu.SirketNo, menu.AktifKullanici.Id, department, 2, 210), ct);
    }

    /// <summary>
    /// Searches up to 100 visible, active customers, excluding the type named Arşiv; total can be
    /// larger than the number of items returned.
    /// </summary>
    internal async Task<object> QuickTransactionCustomers(string? search, CancellationToken ct)
    {
        if ((search?.Length ?? 0) > 100) throw new CardRuleException("Arama en fazla 100 karakter olabilir.");
        if (Demo) return new { items = CustomerLookupReader.Demo(), total = 1 };
        await QuickTransactionAccess(ct);
        var page = await scope.ReadAsync(new(search, 1, 100, "allactive", "all", null, null, "code", false, null, null, null, "[{\"field\":\"typeName\",\"operator\":\"neq\",\"value\":\"Arşiv\"}]", null, null, "usage", null, null), ct);
        return new { items = page.Items.Select(c => new { id = c.Id, code = c.Code, name = c.Name }), total = page.Total };
    }
    /// <summary>
    /// Non-admins need YetkiCariHizliFisFatura set to true. HideMoney is true only for non-admins
    /// whose money-hiding flag is true.
    /// </summary>
    async Task<(CustomerAccess Access, bool Secret, bool HideMoney)> QuickTransactionAccess(CancellationToken ct)
    {
        var access = await menu.CariYetkileriniYukleAsync(ct); var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var row = (await SqlRowReader.Read(system, null, "SELECT YetkiCariHizliFisFatura,DigerYetkiFiyatTutarsalAlanlarKapali,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id", dbSettings.CommandTimeoutSeconds, ct, ("@id", user.Id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!user.Admin && row["YetkiCariHizliFisFatura"] is not true) throw new ErpAccessDeniedException();
        return (access, user.Admin || row["GizliBelgeKullanimi"] is true, !user.Admin && row["DigerYetkiFiyatTutarsalAlanlarKapali"] is true);
    }
    /// <summary>
    /// Loads the quick-transaction view for one customer. Demo returns the name and code with empty
    /// totals.
    /// </summary>
    internal async Task<object> QuickTransactions(int id, CancellationToken ct)
    {
        if (id <= 0) throw new CardRuleException("Yeni işlem için bir cari seçin.");
        if (Demo) { var customer = DemoCustomerCards.Read(id); return new { customer = new { id, code = customer["Kodu"], name = customer["Adi"] }, totals = new Dictionary<string, decimal>(), creditLimit = 0m, plannedCount = 0, demo = true }; }
        await AuthorizeRow(id, ct); var access = await QuickTransactionAccess(ct);
        using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await new CustomerQuickTransactionStore(connection, menu.SirketNo, dbSettings.CommandTimeoutSeconds).Load(id, access.Access, access.Secret, access.HideMoney, ct);
    }
    /// <summary>
    /// Queries the external taxpayer service for a tax or national id and maps the response to card
    /// values.
    /// </summary>
    internal async Task<object> QueryTaxpayer(CustomerTaxpayerQuery input, System.Security.Claims.ClaimsPrincipal principal, CancellationToken ct, WebSoapLicenseStore states)
    {
        CustomerCardRules.ValidateMode(input.Mode, input.Id);
        CheckPermission(await Permissions(ct), input.Mode);
        if (input.Id > 0 && !Demo) await AuthorizeRow(input.Id, ct);
        // The id is validated before the Demo refusal, so an invalid number gets its own error in
        // every environment.
        var tax = CustomerTaxpayerRules.QueryId(input.VergiNo, input.TckNo);
        if (Demo) throw new CardRuleException("Örnek ortamda TÜRMOB sorgusu yapılamaz; gerçek mükellef verisi kullanılmaz.", 409);
        using var connection = menu.SistemBaglantisiOlustur(); await connection.OpenAsync(ct);
        using var command = new SqlCommand("SELECT TnbKullaniciAdi,TnbKullaniciSifresi,Adi FROM dbo.Sirketler WHERE ID=@id", connection) { CommandTimeout = dbSettings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@id", menu.AktifSirket.Id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new ErpAccessDeniedException();
        var user = Convert.ToString(reader.GetValue(0)); var secret = Convert.ToString(reader.GetValue(1)); var company = Convert.ToString(reader.GetValue(2));
        // The service user and key are read from the active company's row in dbo.Sirketler, and a
        // missing value gives a 409.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(secret)) throw new CardRuleException("Mükellef sorgulama için şirket tanımlarında TÜRMOB kullanıcı TCK No ve entegrasyon anahtarı gereklidir.", 409);
        var key = await ErpTaxpayerClient.ServiceLicenseKey(principal, states, ct);
        var response = await ErpTaxpayerClient.Query(ErpTaxpayerClient.ServiceUri, key, tax, menu.AktifKullanici.DisplayName, company ?? "", user, secret, ct);
        return new { values = CustomerTaxpayerRules.Map(response, tax) };
    }
}
