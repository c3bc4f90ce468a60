/*
 * Exposes the Eti import through EtiAccess. EtiAccess goes via FinancialIntegrationAccess, so it
 * also applies the user option check and uses the user's default department. Settings are read and
 * saved through OrderImportService. EtiRun builds an EtiEsgoStore per request to read, preview or
 * execute, and writes re-check rights through a callback.
 */
namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    private const string EtiProgram = "98-014-09";
    private System.Threading.Tasks.Task<IntegrationImportContext> EtiAccess(string permission, System.Threading.CancellationToken ct) => FinancialIntegrationAccess(EtiProgram, permission, ct);
    internal async System.Threading.Tasks.Task<object> EtiContext(OrderImportService orders, System.Threading.CancellationToken ct)
    {
        var context = await EtiAccess("Oku", ct);
        var user = await identityService.FindAsync(context.UserId, ct) ?? throw new ErpAccessDeniedException();
        return new { scope = context.Scope, department = context.Department, modes = Allevik.Platform.Application.EtiEsgoImport.Modes, create = await identityService.CustomerPermission(user, "Ekle", ct, EtiProgram), parameterUpdate = await identityService.CustomerPermission(user, "Duzenle", ct, EtiProgram), parameters = await orders.EtiSettings(ct) };
    }

    internal async System.Threading.Tasks.Task<object> EtiParameters(EtiSettingsSave input, OrderImportService orders, System.Threading.CancellationToken ct)
    {
        var context = await EtiAccess("Duzenle", ct);
        // The scope posted back must equal the current one; settings sent from another user's or
        // company's session are refused before saving.
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        // The save callback re-derives the context with Duzenle and compares its scope with the
        // one captured at the start.
        return await orders.SaveEtiSettings(input, ct, async token =>
        {
            var expected = context.Scope;
            var current = await EtiAccess("Duzenle", token);
            OperationAuthorityScope.Demand(expected, current.Scope);
        });
    }

    internal async System.Threading.Tasks.Task<object> EtiRun(EtiEsgoCommand input, string operation, System.Threading.CancellationToken ct)
    {
        // Only the "execute" operation needs Ekle; "read" and every other value run with Oku.
        var context = await EtiAccess(operation == "execute" ? "Ekle" : "Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = new EtiEsgoStore(db, context, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.Integrations.EtiEsgo.v2"));
        // Read returns before the department check, so reading does not need a valid department.
        if (operation == "read") return await store.Read(input, ct);
        // The department checked is the user's default one from the context, not a choice made by
        // the client.
        await IntegrationDepartment(context, context.Department, ct);
        var company = await IntegrationCompany(ct);
        return await store.Run(input, company, operation == "execute", ct, async token =>
        {
            var fresh = await EtiAccess("Ekle", token);
            await IntegrationDepartment(fresh, fresh.Department, token);
            OperationAuthorityScope.Demand(context.Scope, fresh.Scope);
        });
    }
}
