/*
 * Reads sheet-cutting jobs from an external SQL Server database whose connection each company
 * saves in a settings row, and exposes them to the ERP job-quote import and editor. Every public
 * method starts with LantekNewAccess, which loads the session, checks company use and program
 * rights, and returns a context whose Scope is the token later calls compare against. Reads open a
 * fresh company connection and hand it, with the context and a purpose-specific data protector, to
 * the import, lookup or editor stores. Writes pass a revalidate callback built on LantekNewFresh,
 * so rights are checked again inside the store's own write. Settings changes go through
 * LantekSettingsWrite: a serializable transaction, a version compare, a schema check, then the
 * write.
 */
using System.Data;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Lantek Yeni: reads jobs from the Lantek database named in the company's Lantek settings, turns
/// chosen sheets into an ERP job quote and edits such quotes. Every call checks the program rights
/// again; writes check them once more through the stores' revalidate callbacks.
/// </summary>
internal sealed partial class OrderImportService
{
    // Guess: the checkout names no program for Lantek Yeni; 98-014-03 is the free code of the
    // integration menu 98-014.
    private const string LantekNewProgram = "98-014-03";
    /// <summary>
    /// The only key LantekProgram accepts. It selects both the settings row (Anahtar) and the
    /// connection every job read uses.
    /// </summary>
    private const string LantekNewKey = "lantek-new";
    // Guess: the table of the Lantek settings rows, one per company and key (Anahtar), with Sunucu,
    // Veritabani, Kullanici, Sifre (protected) and OndalikHane.
    private const string LantekSettingsTable = "LantekEntegrasyonAyarlari";

    /// <summary>
    /// Each use ("Images", "Import", "Editor") gets its own purpose string, so data protected for
    /// one use cannot be unprotected by another use's protector.
    /// </summary>
    private IDataProtector LantekNewProtector(string use) => protection.CreateProtector("Allevik.Integrations.LantekNew." + use + ".v1");

    /// <summary>
    /// The company code is an extra purpose, so a stored password only unprotects under the same
    /// company. A row copied to another company fails in Unprotect, and LantekConnection turns that
    /// into a 409.
    /// </summary>
    private static IDataProtector LantekPasswordProtector(IDataProtectionProvider provider, string company) =>
        provider.CreateProtector("Allevik.Integrations.Lantek.Settings.v1", company);

    /// <summary>
    /// Any other key throws here, before any rights check, so the settings endpoints can only reach
    /// this one program.
    /// </summary>
    private static string LantekProgram(string key) => key == LantekNewKey ? LantekNewProgram : throw new ArgumentException("Lantek entegrasyon anahtarı geçersiz.");

    /// <summary>
    /// The import context of the program and the active company's row. "Oku" is always required,
    /// the given right in addition; users with price/amount fields closed are refused.
    /// </summary>
    private async Task<(IntegrationImportContext Context, Dictionary<string, object?> Company)> LantekNewAccess(string permission, CancellationToken ct, string program = LantekNewProgram)
    {
        // Without a configured ERP, or with forced demo, the call is refused outright; there is no
        // demo answer.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Entegrasyon için ERP bağlantısı ve şirket seçimi gerekir.");
        await menu.YukleAsync(ct);
        // The user is reloaded by session id. A session whose user cannot be found yields null and
        // is refused on the next line.
        var user = menu.AktifKullanici is { } session ? await identities.FindAsync(session.Id, ct) : null;
        // The && binds tighter than ||, so the extra permission is checked only when it is not
        // "Oku". For example, "Ekle" requires both "Oku" and "Ekle" on the program, plus the right
        // to use the company.
        if (user is null || !await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program) || permission != "Oku" && !await identities.CustomerPermission(user, permission, ct, program)) throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // The options are read per user and active company. User flags are checked here, and
        // Company is returned for callers that pass company flags on to the stores.
        var options = await ErpUserCompanyOptionsReader.Read(system, user.Id, menu.AktifSirket.Id, settings.CommandTimeoutSeconds, ct);
        // Admins bypass the price/amount-closed flag; every other user who has it is refused.
        if (!user.Admin && options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        // The customer scope read here becomes context.Scope, which later requests and
        // revalidations compare against. A missing default department becomes "".
        return (new IntegrationImportContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.UserName, user.DisplayName, user.DefaultDepartmentCode ?? "", await identities.CustomerScopeAsync(user, menu.SirketNo, ct), program), options.Company);
    }

    /// <summary>Repeats the rights check and requires the same user, company and program.</summary>
    private async Task LantekNewFresh(IntegrationImportContext before, string permission, CancellationToken ct)
    {
        // The original program is reused, so a settings key's recheck stays on that key's program,
        // not on the default.
        var (current, _) = await LantekNewAccess(permission, ct, before.Program);
        OperationAuthorityScope.Demand(before.Scope, current.Scope);
    }

    /// <summary>The department must exist in the company and lie in the user's department scope.</summary>
    private async Task LantekNewDepartment(IntegrationImportContext context, string department, CancellationToken ct)
    {
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // The department is looked up in the system database for the context's company. Both
        // company and code are parameters.
        var rows = await SqlRowReader.Read(system, null, "SELECT TOP(1) BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@code", settings.CommandTimeoutSeconds, ct, ("@company", context.Company), ("@code", department));
        // A missing department and one outside the user's departments both give the same
        // access-denied answer. Unrestricted access skips only the membership test, not the
        // existence test.
        if (rows.Count == 0 || !(context.Access.Unrestricted || context.Access.Departments.Contains(department))) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Returns an already opened company connection; the caller owns it and disposes it with using.
    /// </summary>
    private async Task<SqlConnection> LantekNewErp(CancellationToken ct)
    {
        var db = menu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        return db;
    }

    /// <summary>
    /// Inside a transaction the read takes UPDLOCK,HOLDLOCK, so the row, or its absence, stays
    /// locked until commit. Without a transaction it is a plain read.
    /// </summary>
    private async Task<Dictionary<string, object?>> LantekSettingsRow(SqlConnection db, SqlTransaction? t, string company, string key, CancellationToken ct)
    {
        try
        {
            var rows = await SqlRowReader.Read(db, t, "SELECT * FROM dbo." + LantekSettingsTable + (t == null ? "" : " WITH(UPDLOCK,HOLDLOCK)") + " WHERE SirketKodu=@company AND Anahtar=@key", settings.CommandTimeoutSeconds, ct, ("@company", company), ("@key", key));
            // A company with no row for the key reads as an empty dictionary, which the writer
            // later treats as a new row.
            return rows.SingleOrDefault() ?? [];
        }
        catch (SqlException exception) when (exception.Number is 207 or 208)
        {
            // SQL Server errors 207 (invalid column) and 208 (invalid object) mean the table or a
            // column is missing, answered as 409.
            throw new CardRuleException("Veritabanı güncelleme çalıştırınız.", 409);
        }
    }

    /// <summary>
    /// An overload that opens its own connection, without a transaction, and disposes it after the
    /// single read.
    /// </summary>
    private async Task<Dictionary<string, object?>> LantekSettingsRow(string company, string key, CancellationToken ct)
    {
        using var db = await LantekNewErp(ct);
        return await LantekSettingsRow(db, null, company, key, ct);
    }

    /// <summary>The version of the connection fields alone, so a precision change keeps tickets valid.</summary>
    private static string LantekConnectionVersion(IReadOnlyDictionary<string, object?> row) =>
        AccountingVoucherStore.Version(new[] { Text(row, "Sunucu"), Text(row, "Veritabani"), Text(row, "Kullanici"), Text(row, "Sifre") });

    /// <summary>An unopened connection to the Lantek database of the saved settings.</summary>
    private async Task<(SqlConnection Connection, string Version)> LantekConnection(IntegrationImportContext context, string key, CancellationToken ct)
    {
        var row = await LantekSettingsRow(context.Company, key, ct);
        // Server and database are required. User and password may be empty.
        if (Text(row, "Sunucu") == "" || Text(row, "Veritabani") == "") throw new CardRuleException("Lantek bağlantı ayarlarını girin.", 409);
        string password;
        // An empty stored password stays empty without calling Unprotect. Otherwise it is
        // decrypted with the company-bound protector.
        try { password = Text(row, "Sifre") == "" ? "" : LantekPasswordProtector(protection, context.Company).Unprotect(Text(row, "Sifre")); }
        catch (System.Security.Cryptography.CryptographicException) { throw new CardRuleException("Lantek şifresi çözülemedi. Ayarlardan şifreyi yeniden girin.", 409); }
        // The builder quotes each field, so a value containing ';' cannot add connection keywords.
        var builder = new SqlConnectionStringBuilder { DataSource = Text(row, "Sunucu"), InitialCatalog = Text(row, "Veritabani"), UserID = Text(row, "Kullanici"), Password = password };
        // The connection is returned unopened; the caller opens it and disposes it with using. The
        // version covers only the four connection fields.
        return (new SqlConnection(builder.ConnectionString), LantekConnectionVersion(row));
    }

    /// <summary>
    /// The job's parts, sheets and totals from Lantek. The version covers the rows only, so the same
    /// data read again gives the same version.
    /// </summary>
    private async Task<LantekNewSourceData> LantekNewSource(IntegrationImportContext context, string job, CancellationToken ct)
    {
        // The job is checked before any settings read or connection.
        if (string.IsNullOrWhiteSpace(job) || job.Length > 50) throw new ArgumentException("Lantek işini seçin.");
        var (lantek, version) = await LantekConnection(context, LantekNewKey, ct);
        // The three queries run one after another on the one connection, which is disposed when
        // the block ends.
        using (lantek)
        {
            await lantek.OpenAsync(ct);
            // Each query receives the job as its parameter.
            var parts = await LantekNewSourceStore.Read(lantek, LantekNewSourceStore.PartsSql, job, settings.CommandTimeoutSeconds, ct);
            var sheets = await LantekNewSourceStore.Read(lantek, LantekNewSourceStore.SheetsSql, job, settings.CommandTimeoutSeconds, ct);
            var totals = await LantekNewSourceStore.Read(lantek, LantekNewSourceStore.TotalsSql, job, settings.CommandTimeoutSeconds, ct);
            // An empty material code lets the import fall back to its fixed material.
            return new LantekNewSourceData(job, parts, sheets, totals, AccountingVoucherStore.Version(new { job, parts, sheets, totals }), version, "");
        }
    }

    internal async Task<object> LantekNewContext(CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Oku", ct);
        // The user is reloaded to report the "Ekle" and "Duzenle" rights on the fixed program next
        // to the scope.
        var user = await identities.FindAsync(context.UserId, ct) ?? throw new ErpAccessDeniedException();
        return new { scope = context.Scope, department = context.Department, create = await identities.CustomerPermission(user, "Ekle", ct, LantekNewProgram), edit = await identities.CustomerPermission(user, "Duzenle", ct, LantekNewProgram) };
    }

    internal async Task<object> LantekNewFolders(CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Oku", ct);
        // Folders need no job, so the store gets null in place of it.
        var (lantek, _) = await LantekConnection(context, LantekNewKey, ct);
        using (lantek)
        {
            await lantek.OpenAsync(ct);
            return await LantekNewSourceStore.Read(lantek, LantekNewSourceStore.FoldersSql, null, settings.CommandTimeoutSeconds, ct);
        }
    }

    internal async Task<object> LantekNewLoad(string job, CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Oku", ct);
        var source = await LantekNewSource(context, job, ct);
        // Guess: relative Lantek image paths are taken from the legacy ERP's folder.
        var directory = configuration["Erp:LegacyExecutablePath"] is { Length: > 0 } legacy ? Path.GetDirectoryName(legacy) ?? "" : AppContext.BaseDirectory;
        // Each image ticket ties together the path, the folder, the current scope and the
        // connection version. LantekNewImage checks all of these again.
        var images = LantekNewProtector("Images");
        // Each part row is copied into a new dictionary before ImageTicket is added, so the source
        // rows are left unchanged.
        var parts = source.Parts.Select(row => new Dictionary<string, object?>(row) { ["ImageTicket"] = LantekNewSourceImage.Ticket(Text(row, "Image"), directory, context.Scope, source.SettingsVersion, images) }).ToList();
        return new { scope = context.Scope, job = source.Job, version = source.Version, parts, sheets = source.Sheets, totals = source.Totals };
    }

    internal async Task<object> LantekNewImage(string ticket, CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Oku", ct);
        // The version is recomputed from the current settings row. A changed server, database,
        // user or password makes older tickets fail, while a precision change leaves them valid.
        var version = LantekConnectionVersion(await LantekSettingsRow(context.Company, LantekNewKey, ct));
        var (bytes, type) = await LantekNewSourceImage.Read(ticket, context.Scope, version, LantekNewProtector("Images"), ct);
        // The bytes are answered as a file result with the type the ticket read returned.
        return Results.File(bytes, type);
    }

    internal async Task<object> LantekNewImport(LantekNewImportCommand input, bool execute, CancellationToken ct)
    {
        // A preview needs only "Oku"; execute needs "Ekle".
        var (context, _) = await LantekNewAccess(execute ? "Ekle" : "Oku", ct);
        // The external job is read before the ERP connection is opened.
        var source = await LantekNewSource(context, input.Job, ct);
        using var db = await LantekNewErp(ct);
        // The store calls the callback when it needs to; the callback always rechecks "Ekle"
        // against this call's scope.
        return await new LantekNewImportStore(db, context, settings.CommandTimeoutSeconds, LantekNewProtector("Import")).Run(input, source, execute, ct, token => LantekNewFresh(context, "Ekle", token));
    }

    internal async Task<object> LantekNewLookup(string target, string? search, CancellationToken ct)
    {
        var (context, company) = await LantekNewAccess("Oku", ct);
        using var db = await LantekNewErp(ct);
        // The company flag is passed to the lookup as a plain boolean.
        return await LantekNewLookupStore.Read(db, context, target, search, company.GetValueOrDefault("BelgeYeniGiristeKullanimDisiMalzemelerGelmesin") is true, settings.CommandTimeoutSeconds, ct);
    }

    internal async Task<object> LantekNewEditorNumbers(string department, CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Duzenle", ct);
        // The department is validated before the numbering is read.
        await LantekNewDepartment(context, department, ct);
        using var db = await LantekNewErp(ct);
        // The job quote numbering: module 21, type 12, as the editor's save consumes it.
        return await ErpNumbering.Read(db, null, new(context.Company, context.UserId, department, 21, 12), ct);
    }

    /// <summary>
    /// A null or missing OndalikHane reads as 2 digits.
    /// </summary>
    private static object LantekPrecisionView(Dictionary<string, object?> row, string scope) =>
        new { scope, version = CashCardStore.Version(row), digits = row.GetValueOrDefault("OndalikHane") is { } digits ? Convert.ToInt32(digits) : 2 };

    internal async Task<object> LantekNewPrecision(CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Oku", ct);
        return LantekPrecisionView(await LantekSettingsRow(context.Company, LantekNewKey, ct), context.Scope);
    }

    internal async Task<object> LantekNewSavePrecision(LantekNewPrecisionChange input, CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Duzenle", ct);
        // A form opened under another scope is refused, even if the current rights would allow the
        // change.
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        // The allowed range is 0 through 8, so 9 or -1 is rejected.
        if (input.Digits is < 0 or > 8) throw new ArgumentException("Ondalık hane sayısı 0 ile 8 arasında olmalıdır.");
        // The change sets only OndalikHane and ignores the current row, so the connection version
        // and image tickets stay as they were.
        return await LantekSettingsWrite(context, LantekNewKey, input.Version, _ => new() { ["OndalikHane"] = input.Digits }, row => LantekPrecisionView(row, context.Scope), ct);
    }

    internal async Task<object> LantekNewTerm(LantekNewTermChange input, CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Oku", ct);
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        // Null days are passed as an empty string.
        return new { date = LantekNewTermRules.Calculate(input.Days ?? "", input.Basis, Now) };
    }

    private LantekNewEditorStore LantekNewEditor(SqlConnection db, IntegrationImportContext context) => new(db, context, settings.CommandTimeoutSeconds, LantekNewProtector("Editor"));

    internal async Task<object> LantekNewEditorOpen(int id, CancellationToken ct)
    {
        var (context, company) = await LantekNewAccess("Oku", ct);
        using var db = await LantekNewErp(ct);
        // Opening needs only "Oku" and passes the company options to the editor.
        return await LantekNewEditor(db, context).Open(id, company, ct);
    }

    internal async Task<object> LantekNewEditorSave(int id, LantekNewEditorSave input, bool preview, CancellationToken ct)
    {
        var (context, company) = await LantekNewAccess("Duzenle", ct);
        using var db = await LantekNewErp(ct);
        // Each time the store calls the callback, it rechecks "Duzenle" and the department the
        // store passes in.
        return await LantekNewEditor(db, context).Save(id, input, company, preview, ct, async (department, token) =>
        {
            await LantekNewFresh(context, "Duzenle", token);
            await LantekNewDepartment(context, department, token);
        });
    }

    internal async Task<object> LantekNewEditorCalculate(int id, LantekNewCalculationCommand input, CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Duzenle", ct);
        using var db = await LantekNewErp(ct);
        // Calculate gets no revalidate callback.
        return await LantekNewEditor(db, context).Calculate(id, input, ct);
    }

    internal async Task<object> LantekNewEditorMaterial(int id, LantekNewMaterialChoice input, CancellationToken ct)
    {
        var (context, company) = await LantekNewAccess("Duzenle", ct);
        // The choice must come from a form opened under the current scope.
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        using var db = await LantekNewErp(ct);
        return await LantekNewEditor(db, context).SelectedMaterial(id, input.MaterialId, company, ct);
    }

    internal async Task<object> LantekNewEditorDeleteLine(int id, LantekNewLineDelete input, CancellationToken ct)
    {
        var (context, company) = await LantekNewAccess("Duzenle", ct);
        using var db = await LantekNewErp(ct);
        // The deletion is rechecked through the callback before the store writes.
        return await LantekNewEditor(db, context).DeleteLine(id, input, company, ct, token => LantekNewFresh(context, "Duzenle", token));
    }

    internal async Task<object> LantekNewEditorFile(int id, int file, bool image, CancellationToken ct)
    {
        var (context, _) = await LantekNewAccess("Oku", ct);
        using var db = await LantekNewErp(ct);
        var (bytes, type, name) = await LantekNewEditor(db, context).File(id, file, image, ct);
        // Passing the name answers the bytes as a named download.
        return Results.File(bytes, type, name);
    }

    internal async Task<object> LantekNewEditorFileChange(int id, LantekNewFileCommand input, CancellationToken ct)
    {
        var (context, company) = await LantekNewAccess("Duzenle", ct);
        using var db = await LantekNewErp(ct);
        // File changes are rechecked through the same "Duzenle" callback.
        return await LantekNewEditor(db, context).FileChange(id, input, company, ct, token => LantekNewFresh(context, "Duzenle", token));
    }

    /// <summary>
    /// The protected password is never returned; hasPassword only says whether one is stored.
    /// </summary>
    private static object LantekSettingsView(Dictionary<string, object?> row) =>
        new { version = CashCardStore.Version(row), server = Text(row, "Sunucu"), database = Text(row, "Veritabani"), user = Text(row, "Kullanici"), hasPassword = Text(row, "Sifre") != "" };

    /// <summary>
    /// The connection fields to store. Server and database are required; a null or empty password
    /// keeps the stored one, ClearPassword removes it, a new one is stored protected.
    /// </summary>
    internal static Dictionary<string, object?> LantekSettingsValues(LantekSettingsCommand input, IReadOnlyDictionary<string, object?> current, IDataProtector protector)
    {
        // Lengths are checked before Trim. User may be empty but not null, and a null password is
        // allowed.
        if (input.Version is null || string.IsNullOrWhiteSpace(input.Server) || input.Server.Length > 256 || string.IsNullOrWhiteSpace(input.Database) || input.Database.Length > 128 || input.User is not { Length: <= 128 } || input.Password?.Length > 128)
            throw new ArgumentException("Lantek sunucu, veritabanı, kullanıcı ve şifre alanlarını kontrol edin.");
        return new()
        {
            ["Sunucu"] = input.Server.Trim(),
            ["Veritabani"] = input.Database.Trim(),
            ["Kullanici"] = input.User.Trim(),
            ["Sifre"] = input.ClearPassword ? "" : string.IsNullOrEmpty(input.Password) ? Text(current, "Sifre") : protector.Protect(input.Password)
        };
    }

    internal async Task<object> LantekSettings(CancellationToken ct, string key)
    {
        // The key chooses the program; an unknown key throws before any rights check.
        var (context, _) = await LantekNewAccess("Oku", ct, LantekProgram(key));
        return LantekSettingsView(await LantekSettingsRow(context.Company, key, ct));
    }

    internal async Task<object> LantekSaveSettings(LantekSettingsCommand input, CancellationToken ct, string key)
    {
        var (context, _) = await LantekNewAccess("Duzenle", ct, LantekProgram(key));
        // New passwords are protected with the active company as purpose, matching
        // LantekConnection's decryption.
        return await LantekSettingsWrite(context, key, input.Version, current => LantekSettingsValues(input, current, LantekPasswordProtector(protection, context.Company)), LantekSettingsView, ct);
    }

    /// <summary>
    /// Opens the Lantek database of the saved settings. A failure to reach it is answered as such
    /// rather than as an ERP database error.
    /// </summary>
    internal async Task<object> LantekTestConnection(CancellationToken ct, string key)
    {
        var (context, _) = await LantekNewAccess("Oku", ct, LantekProgram(key));
        // Missing settings or an undecryptable password throw their 409 here, outside the try, so
        // they are not reported as a failed connection.
        var (lantek, _) = await LantekConnection(context, key, ct);
        using (lantek)
        {
            try
            {
                await lantek.OpenAsync(ct);
                // DB_NAME() returns the database the login actually landed in.
                using var query = new SqlCommand("SELECT DB_NAME()", lantek) { CommandTimeout = settings.CommandTimeoutSeconds };
                return new { ok = true, database = Convert.ToString(await query.ExecuteScalarAsync(ct)), message = "Lantek bağlantısı başarılı." };
            }
            catch (SqlException)
            {
                // The SQL error text is not passed on; the caller gets a fixed 502 message.
                throw new CardRuleException("Lantek veritabanına bağlanılamadı. Sunucu, veritabanı, kullanıcı ve şifreyi kontrol edin.", 502);
            }
        }
    }

    /// <summary>
    /// Changes the company's settings row of the key under a serializable transaction: the stored
    /// version must equal the one the form opened, and the rights are checked again before commit.
    /// </summary>
    private async Task<object> LantekSettingsWrite(IntegrationImportContext context, string key, string version, Func<Dictionary<string, object?>, Dictionary<string, object?>> change, Func<Dictionary<string, object?>, object> view, CancellationToken ct)
    {
        using var db = await LantekNewErp(ct);
        // Together with the locked read on the next line, two saves holding the same version
        // cannot both pass the compare.
        using var t = (SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var current = await LantekSettingsRow(db, t, context.Company, key, ct);
        // The version compares the whole stored row. Any change since the form opened, including
        // by the other setting, gives a 409.
        if (version != CashCardStore.Version(current)) throw new CardRuleException("Lantek ayarları değişti. Yeniden açın.", 409);
        // The change receives the current row, so LantekSettingsValues can keep the stored
        // password.
        var values = change(current);
        var id = Int(current, "Id");
        // Only a new row gets company and key; an existing row keeps its own because the values
        // omit them.
        if (id == 0) { values["SirketKodu"] = context.Company; values["Anahtar"] = key; }
        // The values are checked against the table's schema, with insert rules for a new row.
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, t, LantekSettingsTable, settings.CommandTimeoutSeconds, ct), values, id == 0);
        await SqlRecordWriter.Write(db, t, LantekSettingsTable, "Id", id, values, settings.CommandTimeoutSeconds, ct);
        // Re-read inside the transaction, so the answer shows the stored values and the row's new
        // version.
        var result = await LantekSettingsRow(db, t, context.Company, key, ct);
        // A right or scope lost since the form opened throws here. The transaction is then
        // disposed uncommitted, which rolls the write back.
        await LantekNewFresh(context, "Duzenle", ct);
        await t.CommitAsync(ct);
        return view(result);
    }
}
