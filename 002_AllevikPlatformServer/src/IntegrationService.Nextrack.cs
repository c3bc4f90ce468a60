/*
 * Follows the same pattern as Maya, for Nextrack documents: NextrackAccess goes via
 * FinancialIntegrationAccess, a NextrackStore is built per connection, and FreshNextrack does the
 * re-checks. Listing overlays an optional draft on the stored address and API key and lists
 * documents for a collection and date range. It then re-checks the scope and the parameter
 * version, and previews each document. Saves and transfers pass a FreshNextrack-based callback to
 * the store.
 */
namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    private const string NextrackProgram = "98-014-11";
    private System.Threading.Tasks.Task<IntegrationImportContext> NextrackAccess(string permission, System.Threading.CancellationToken ct)
        => FinancialIntegrationAccess(NextrackProgram, permission, ct);
    /// <summary>
    /// The protector purpose is specific to Nextrack.
    /// </summary>
    private NextrackStore Nextrack(Microsoft.Data.SqlClient.SqlConnection db, IntegrationImportContext c)
        => new(db, c, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.Integrations.Nextrack.v2"));
    /// <summary>
    /// Re-derives authority with the given permission and passes the old and new scope to
    /// OperationAuthorityScope.Demand.
    /// </summary>
    private async System.Threading.Tasks.Task FreshNextrack(IntegrationImportContext before, string permission, System.Threading.CancellationToken ct)
    {
        var current = await NextrackAccess(permission, ct);
        OperationAuthorityScope.Demand(before.Scope, current.Scope);
    }

    internal async System.Threading.Tasks.Task<object> NextrackContext(System.Threading.CancellationToken ct)
    {
        var context = await NextrackAccess("Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var user = await identityService.FindAsync(context.UserId, ct) ?? throw new ErpAccessDeniedException();
        // OpenParameters gets true only for administrators while UyelikEtkin is off, and the range
        // defaults to the last seven days.
        return new
        {
            scope = context.Scope,
            parameters = await Nextrack(db, context).OpenParameters(user.Admin && !formMenu.UyelikEtkin, ct),
            departments = new[] { new { id = context.Department, name = context.Department } }, department = context.Department,
            create = await identityService.CustomerPermission(user, "Ekle", ct, NextrackProgram), parameterUpdate = await identityService.CustomerPermission(user, "Duzenle", ct, NextrackProgram),
            company = context.Company, start = OrderImportService.Today.AddDays(-7).ToString("yyyy-MM-dd"), end = OrderImportService.Today.ToString("yyyy-MM-dd")
        };
    }

    internal async System.Threading.Tasks.Task<object> NextrackSave(NextrackParameterSave input, System.Threading.CancellationToken ct)
    {
        var context = await NextrackAccess("Duzenle", ct);
        var user = await identityService.FindAsync(context.UserId, ct) ?? throw new ErpAccessDeniedException();
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Nextrack(db, context);
        // The callback re-checks Duzenle and scope. Copying a legacy definition (CopyLegacyId
        // above zero) also needs the user to still be an administrator.
        await store.SaveParameters(input, user.Admin && !formMenu.UyelikEtkin, async token =>
        {
            await FreshNextrack(context, "Duzenle", token);
            if (input.CopyLegacyId > 0 && (await identityService.FindAsync(context.UserId, token))?.Admin != true) throw new ErpAccessDeniedException();
        }, ct);
        return await store.OpenParameters(user.Admin && !formMenu.UyelikEtkin, ct);
    }

    internal async System.Threading.Tasks.Task<object> NextrackListDocuments(NextrackList input, System.Threading.CancellationToken ct)
    {
        var context = await NextrackAccess("Oku", ct);
        // Department, project and depot are required, and the department must match the user's
        // default. Project and depot are capped at 100 characters, and no mode is checked here.
        if (input.Options is null || input.Options.Department is null || input.Options.Project is null || input.Options.Depot is null || input.Options.Department != context.Department || input.Options.Project.Length > 100 || input.Options.Depot.Length > 100) throw new System.ArgumentException("Nextrack aktarım seçeneklerini kontrol edin.");
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Nextrack(db, context);
        var parameters = await store.Parameters(null, ct);
        // Without stored parameters, a draft connection is required.
        if (parameters is null && input.Connection is null) throw new Allevik.Platform.Application.CardRuleException("Seçili şirket için Nextrack bağlantısını girin veya eski tanımı açıkça kopyalayın.");
        var address = NextrackStore.S(parameters, "ServisAdresi");
        var key = NextrackStore.S(parameters, "ApiKey");
        var draft = input.Connection;
        // A draft needs Duzenle, and its version is checked against the stored parameters first.
        if (draft is not null)
        {
            await FreshNextrack(context, "Duzenle", ct);
            store.ParametersVersion(draft.Version, parameters);
            // The draft must have an address of at most 1000 characters, and any key may have at
            // most 4000.
            if (draft.Address is null || draft.Address.Length > 1000 || draft.ApiKey?.Length > 4000) throw new System.ArgumentException("Nextrack bağlantı alanlarını kontrol edin.");
            address = draft.Address;
            // ClearKey empties the key; otherwise a non-empty ApiKey replaces the stored one and
            // an empty one keeps it.
            if (draft.ClearKey) key = "";
            else if (!string.IsNullOrEmpty(draft.ApiKey)) key = draft.ApiKey;
        }
        // For example, a draft with ClearKey set and no new key leaves the key empty and is
        // refused here.
        if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(key)) throw new Allevik.Platform.Application.CardRuleException("Nextrack adresi ve API anahtarı gereklidir.");
        var company = await IntegrationCompany(ct);
        using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = System.TimeSpan.FromMinutes(3) };
        // Collection, Start and End are passed straight to the remote call.
        var documents = await new NextrackClient(http).List(address, key, input.Collection, input.Start, input.End, ct);
        // Re-checked with Oku after the remote call.
        await FreshNextrack(context, "Oku", ct);
        // Compares the versions of the stored parameters before and after the call, using an empty
        // dictionary for "none"; a save in between fails the listing.
        var expectedVersion = CashCardStore.Version(parameters ?? []);
        if (expectedVersion != CashCardStore.Version(await store.Parameters(null, ct) ?? [])) throw new Allevik.Platform.Application.CardRuleException("Nextrack bağlantı tanımı değişti. Yeniden listeleyin.");
        var items = new List<object>();
        foreach (var document in documents)
        {
            // Documents denied by access are skipped. Rule failures become placeholder rows whose
            // id falls back from ClientKey to Id and whose lines are empty.
            try { items.Add(await store.Preview(document, input.Options, company, ct)); }
            catch (ErpAccessDeniedException) { }
            catch (Allevik.Platform.Application.CardRuleException exception) { items.Add(new { id = document.ClientKey ?? document.Id, sap = document.Id, number = document.Number, documentNumber = document.DocumentNumber, reference = document.Reference, date = document.Date, due = document.Due, customer = document.Customer, customerName = document.CustomerName, total = document.Total, message = exception.Message, warning = "", isReturn = false, lines = Array.Empty<object>() }); }
        }
        return new { items };
    }

    internal async System.Threading.Tasks.Task<object> NextrackTransfer(NextrackExecute input, System.Threading.CancellationToken ct)
    {
        var context = await NextrackAccess("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // Execute receives the active company record and a callback that re-checks Ekle and scope.
        return await Nextrack(db, context).Execute(input, await IntegrationCompany(ct), async token => await FreshNextrack(context, "Ekle", token), ct);
    }

    internal async System.Threading.Tasks.Task<object> NextrackEdit(NextrackEdit input, System.Threading.CancellationToken ct)
    {
        var context = await NextrackAccess("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // Delegates the edit to the store with the active company record.
        return await Nextrack(db, context).Edit(input, await IntegrationCompany(ct), ct);
    }
}
