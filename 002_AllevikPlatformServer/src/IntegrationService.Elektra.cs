/*
 * Serves the Elektra import screens. Every entry point first gets an IntegrationImportContext from
 * ElektraAccess, which demands the program right and captures company, user, session department
 * and customer scope. ElektraContext and ElektraMaterials fill the form with departments,
 * warehouses and materials filtered by that scope. ElektraRead turns an uploaded XLS/XLSX sheet or
 * pasted text into rows, and ElektraRows re-validates rows the client posts back; neither of them
 * writes anything. ElektraRun checks the chosen department and passes the command to
 * ElektraImportStore, together with a callback that repeats the right, department and scope checks
 * whenever the store invokes it.
 */
namespace Allevik.Platform.Server;

using System.Text.Json;

internal sealed partial class IntegrationService
{
    /// <summary>
    /// Program code used for every Elektra right check and stored in the context, so Elektra rights
    /// are looked up separately from other integrations.
    /// </summary>
    private const string ElektraProgram = "98-014-06";
    /// <summary>
    /// DemandIntegration first rejects users without Oku, and also without the named permission
    /// when that differs. The context is then filled from the session's company and department.
    /// Unlike FinancialIntegrationAccess, it reads no user or company options and takes the
    /// department from formMenu.BolumNo rather than from the user's default department.
    /// </summary>
    private async System.Threading.Tasks.Task<IntegrationImportContext> ElektraAccess(string permission, System.Threading.CancellationToken ct)
    {
        var actor = await DemandIntegration(ElektraProgram, permission, ct);
        return new IntegrationImportContext(formMenu.SirketNo, formMenu.AktifSirket.Id, actor.Id, actor.UserName, actor.DisplayName, formMenu.BolumNo, await identityService.CustomerScopeAsync(actor, formMenu.SirketNo, ct), ElektraProgram);
    }

    internal async System.Threading.Tasks.Task<object> ElektraContext(System.Threading.CancellationToken ct)
    {
        // Oku is enough here; write rights only appear in the response as the create flag.
        var context = await ElektraAccess("Oku", ct);
        using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Warehouses are read unfiltered from the company database; the access filter is applied
        // when the response is projected.
        var warehouses = await SqlRowReader.Read(connection, null, "SELECT * FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu,ID", databaseSettings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        // The user is reloaded because CustomerPermission needs the ErpIdentity; a user who no
        // longer exists is treated as denied.
        var user = await identityService.FindAsync(context.UserId, ct) ?? throw new ErpAccessDeniedException();
        using var system = formMenu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Departments live in the system database, so a second connection is opened for them.
        var departments = await SqlRowReader.Read(system, null, "SELECT BolumKodu id,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", databaseSettings.CommandTimeoutSeconds, ct, ("@company", context.Company));
        // With unrestricted access every department is offered. Otherwise only rows whose id text
        // is in Access.Departments are kept; e.g. departments A, B and C with access to B yield
        // just B.
        var permitted = departments.Where(r => context.Access.Unrestricted || context.Access.Departments.Contains(OrderImportService.Text(r, "id")));
        // The date entry is a fixed notice shown to the user, not a value, and eInvoice is always
        // true for Elektra.
        return new { scope = context.Scope, department = context.Department, departments = permitted, create = await identityService.CustomerPermission(user, "Ekle", ct, ElektraProgram), warehouses = warehouses.Where(r => OrderImportService.Allowed(r, context.Access, false)).Select(r => new { id = r["ID"], code = r["AmbarKodu"], name = r["Adi"] }), eInvoice = true, date = "Sipariş tarihi onayınızla dosya/panonun gerçek Tarih sütunundan okunur; geçersiz tarihli grup kaydedilmez." };
    }

    /// <summary>
    /// Returns at most 100 active materials that match the search within the caller's scope.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> ElektraMaterials(string? search, System.Threading.CancellationToken ct)
    {
        // A search longer than 100 characters is rejected before any right check or database work;
        // null means no text filter.
        if (search?.Length > 100) throw new System.ArgumentException("Arama en fazla 100 karakter olabilir.");
        var context = await ElektraAccess("Oku", ct);
        using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var command = new Microsoft.Data.SqlClient.SqlCommand { Connection = connection, CommandTimeout = databaseSettings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", context.Company);
        command.Parameters.AddWithValue("@search", search ?? "");
        // MaterialService.Scope receives the command so it can attach any parameters its predicate
        // needs. It returns a predicate on alias m, which is spliced into the text below.
        var scope = MaterialService.Scope(command, context.Access, "m");
        // Only active rows with Turu below 5 qualify. CHARINDEX looks for the search anywhere in
        // code and name joined by a space, so 'AB' matches code 'XAB1', and an empty search
        // matches everything. ORDER BY Kodu,MalzemeId keeps the TOP(100) cut deterministic.
        command.CommandText = $"SELECT TOP(100) m.MalzemeId id,m.Kodu code,m.Adi name,{MaterialLookupPresentation.Columns("m")} FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu<5 AND {scope} AND (@search='' OR CHARINDEX(@search,ISNULL(m.Kodu,'')+' '+ISNULL(m.Adi,''))>0) ORDER BY m.Kodu,m.MalzemeId";
        var rows = await MaterialService.Read(command, ct);
        return new { items = rows };
    }

    /// <summary>
    /// Client projection of a row. Net, tax and total texts are parsed by ElektraImportRules.Number
    /// and rendered with the invariant culture, so decimals always come back with a dot whatever
    /// the server locale.
    /// </summary>
    internal static object ElektraView(Allevik.Platform.Application.ElektraRow row) => new
    {
        row,
        net = Allevik.Platform.Application.ElektraImportRules.Number(row.NetText).ToString(System.Globalization.CultureInfo.InvariantCulture),
        tax = Allevik.Platform.Application.ElektraImportRules.Number(row.TaxText).ToString(System.Globalization.CultureInfo.InvariantCulture),
        total = Allevik.Platform.Application.ElektraImportRules.Number(row.TotalText).ToString(System.Globalization.CultureInfo.InvariantCulture)
    };

    internal async System.Threading.Tasks.Task<object> ElektraRows(ElektraRowsCommand input, System.Threading.CancellationToken ct)
    {
        await ElektraAccess("Oku", ct);
        // ValidateRows throws on rows the rules reject, so a bad posted grid returns an error
        // rather than a partial list.
        Allevik.Platform.Application.ElektraImportRules.ValidateRows(input.Rows);
        return new { items = input.Rows.Select(ElektraView) };
    }

    internal async System.Threading.Tasks.Task<object> ElektraRead(ElektraReadCommand input, System.Threading.CancellationToken ct)
    {
        await ElektraAccess("Oku", ct);
        Allevik.Platform.Application.ElektraRow[] rows;
        // An uploaded file takes precedence; pasted text is parsed only when no file is sent.
        if (input.File is { } file)
        {
            if (file.Name is null || file.Name.Length > 255) throw new System.ArgumentException("Elektra dosya adı geçersiz.");
            // The extension is lower-cased, so "Siparis.XLSX" passes the check below.
            var extension = System.IO.Path.GetExtension(file.Name).ToLowerInvariant();
            // The limit applies to the length of the Content string and is checked before the
            // bridge is called.
            if (extension is not (".xls" or ".xlsx") || file.Content is null || file.Content.Length > 25_165_824) throw new System.ArgumentException("En fazla 16 MB XLS/XLSX dosyası seçin.");
            // OrderImportBridge converts the sheet. Its rows come back as a string matrix.
            var result = await OrderImportBridge.Run(new { operation = "sheet-native", content = file.Content, extension }, ct);
            // Only the "rows" property of the bridge result is used; it is read as a string matrix
            // and handed to ElektraImportRules.Rows.
            rows = Allevik.Platform.Application.ElektraImportRules.Rows(JsonSerializer.Deserialize<string[][]>(result.GetProperty("rows")), true);
        }
        else rows = Allevik.Platform.Application.ElektraImportRules.Clipboard(input.Text);
        // The message reports the parsed row count; e.g. 12 rows give "12 Elektra satırı okundu.".
        return new { items = rows.Select(ElektraView), message = rows.Length + " Elektra satırı okundu." };
    }

    internal async System.Threading.Tasks.Task<object> ElektraRun(ElektraImportCommand input, bool execute, System.Threading.CancellationToken ct)
    {
        // Options must be present because the department to check comes from them.
        if (input.Options is null) throw new System.ArgumentException("Elektra aktarım seçenekleri gereklidir.");
        // A preview (execute false) needs only Oku; executing needs Ekle.
        var context = await ElektraAccess(execute ? "Ekle" : "Oku", ct);
        // The chosen department must exist for the company and be within the caller's department
        // access, or access is denied.
        await IntegrationDepartment(context, input.Options.Department, ct);
        using var connection = formMenu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var company = await IntegrationCompany(ct);
        // The protector purpose is specific to this importer, so data protected under it cannot be
        // opened by other integrations' protectors.
        var importer = new ElektraImportStore(connection, context, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.Integrations.Elektra.v1"));
        // The callback rebuilds the context with Ekle and re-checks the same department. It then
        // passes the original and fresh scopes to OperationAuthorityScope.Demand, so a change of
        // user or company after the run started can be rejected whenever the store calls it.
        return await importer.Run(input, company, execute, ct, async token =>
        {
            var fresh = await ElektraAccess("Ekle", token);
            await IntegrationDepartment(fresh, input.Options.Department, token);
            OperationAuthorityScope.Demand(context.Scope, fresh.Scope);
        });
    }
}
