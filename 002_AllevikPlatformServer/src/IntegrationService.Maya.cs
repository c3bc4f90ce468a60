/*
 * Imports Maya documents. MayaAccess goes through FinancialIntegrationAccess, Maya builds a
 * MayaStore per connection, and FreshMaya re-derives authority with a given permission and
 * compares scope. Listing merges the stored connection parameters with an optional draft from the
 * client and calls the remote service. It then re-checks the scope and that the stored parameters
 * did not change, before building previews. Transfer, edit and parameter saves are delegated to
 * the store; saves and transfers pass a FreshMaya-based callback.
 */
using System.Text.Json;

namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    private const string MayaProgram = "98-014-05";
    private System.Threading.Tasks.Task<IntegrationImportContext> MayaAccess(string permission, System.Threading.CancellationToken ct)
        => FinancialIntegrationAccess(MayaProgram, permission, ct);
    /// <summary>
    /// The protector purpose is specific to Maya, so data protected here cannot be opened by other
    /// integrations' protectors.
    /// </summary>
    private MayaStore Maya(Microsoft.Data.SqlClient.SqlConnection db, IntegrationImportContext c)
        => new(db, c, databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.Integrations.Maya.v2"));
    /// <summary>
    /// Used before and after remote calls and inside store callbacks; the permission passed decides
    /// which right must still hold.
    /// </summary>
    private async System.Threading.Tasks.Task FreshMaya(IntegrationImportContext before, string permission, System.Threading.CancellationToken ct)
    {
        var current = await MayaAccess(permission, ct);
        OperationAuthorityScope.Demand(before.Scope, current.Scope);
    }
    internal async System.Threading.Tasks.Task<object> MayaContext(System.Threading.CancellationToken ct)
    {
        var context = await MayaAccess("Oku", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var user = await identityService.FindAsync(context.UserId, ct) ?? throw new ErpAccessDeniedException();
        // OpenParameters receives true only for an administrator while UyelikEtkin is off. The
        // default range is the last seven days up to today, and the only department offered is the
        // user's default one.
        return new { scope = context.Scope, parameters = await Maya(db, context).OpenParameters(user.Admin && !formMenu.UyelikEtkin, ct), departments = new[] { new { id = context.Department, name = context.Department } }, department = context.Department, create = await identityService.CustomerPermission(user, "Ekle", ct, MayaProgram), parameterUpdate = await identityService.CustomerPermission(user, "Duzenle", ct, MayaProgram), company = context.Company, start = OrderImportService.Today.AddDays(-7).ToString("yyyy-MM-dd"), end = OrderImportService.Today.ToString("yyyy-MM-dd") };
    }
    internal async System.Threading.Tasks.Task<object> MayaSave(MayaParameterSave input, System.Threading.CancellationToken ct)
    {
        var context = await MayaAccess("Duzenle", ct);
        var user = await identityService.FindAsync(context.UserId, ct) ?? throw new ErpAccessDeniedException();
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Maya(db, context);
        // The save callback re-checks Duzenle and scope. Copying a legacy definition (CopyLegacyId
        // above zero) also requires the user to still be an administrator.
        await store.SaveParameters(input, user.Admin && !formMenu.UyelikEtkin, async token =>
        {
            await FreshMaya(context, "Duzenle", token);
            if (input.CopyLegacyId > 0 && (await identityService.FindAsync(context.UserId, token))?.Admin != true) throw new ErpAccessDeniedException();
        }, ct);
        // Returns the parameters reopened after the save, under the same admin rule as the context
        // call.
        return await store.OpenParameters(user.Admin && !formMenu.UyelikEtkin, ct);
    }

    internal async System.Threading.Tasks.Task<object> MayaListDocuments(MayaList input, System.Threading.CancellationToken ct)
    {
        var context = await MayaAccess("Oku", ct);
        // Mode must be 0 to 2, and department, project and depot are required. The department must
        // be the user's default one, and project and depot may hold at most 100 characters each.
        if (input.Mode is < 0 or > 2 || input.Options?.Department is null || input.Options.Project is null || input.Options.Depot is null || input.Options.Department != context.Department || input.Options.Project.Length > 100 || input.Options.Depot.Length > 100) throw new System.ArgumentException("Maya aktarım seçeneklerini kontrol edin.");
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        var store = Maya(db, context);
        // null means there is no stored definition; a draft connection may then stand in.
        var parameters = await store.Parameters(null, ct);
        if (parameters is null && input.Connection is null) throw new Allevik.Platform.Application.CardRuleException("Seçili şirket için Maya bağlantısını girin veya eski tanımı açıkça kopyalayın.");
        // The starting values come from the stored parameters; S is given the dictionary even when
        // it is null.
        var address = MayaStore.S(parameters, "ServisAdresi");
        var key = MayaStore.S(parameters, "IwKeyCode");
        var httpUser = MayaStore.S(parameters, "HttpKullaniciAdi");
        var httpPassword = MayaStore.S(parameters, "HttpSifre");
        // A draft overlays the stored values. The address is always replaced. ClearKey empties the
        // key; otherwise a non-empty ApiKey replaces it and an empty one keeps the stored key. A
        // null HttpUser keeps the stored user, and the password follows the same rule as the key.
        if (input.Connection is { } draft)
        {
            // Using a draft requires Duzenle, even though listing needs only Oku.
            await FreshMaya(context, "Duzenle", ct);
            // ParametersVersion receives the draft version together with the stored parameters,
            // before any draft value is used.
            store.ParametersVersion(draft.Version, parameters);
            if (draft.Address is null || draft.Address.Length > 1000 || draft.ApiKey?.Length > 4000 || draft.HttpUser?.Length > 250 || draft.HttpPassword?.Length > 1000) throw new System.ArgumentException("Maya bağlantı alanlarını kontrol edin.");
            address = draft.Address;
            if (draft.ClearKey) key = "";
            else if (!string.IsNullOrEmpty(draft.ApiKey)) key = draft.ApiKey;
            if (draft.HttpUser is not null) httpUser = draft.HttpUser;
            if (draft.ClearPassword) httpPassword = "";
            else if (!string.IsNullOrEmpty(draft.HttpPassword)) httpPassword = draft.HttpPassword;
        }
        // After the overlay both address and key must be non-blank; e.g. clearing the key without
        // supplying a new one fails here.
        if (string.IsNullOrWhiteSpace(address) || string.IsNullOrWhiteSpace(key)) throw new Allevik.Platform.Application.CardRuleException("Maya adresi ve API anahtarı gereklidir.");
        var company = await IntegrationCompany(ct);
        using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) { Timeout = System.TimeSpan.FromMinutes(3) };
        // Mode, Day and Renew are passed straight to the remote list call.
        var documents = await new MayaClient(http).ListDay(address, key, httpUser, httpPassword, input.Mode, input.Day, input.Renew, ct);
        // Authority is re-derived after the remote call and must still have the same scope.
        await FreshMaya(context, "Oku", ct);
        // Missing parameters are versioned as an empty dictionary on both sides. So "none before,
        // none now" passes, while any save in between fails.
        var expectedVersion = CashCardStore.Version(parameters ?? []);
        if (expectedVersion != CashCardStore.Version(await store.Parameters(null, ct) ?? [])) throw new Allevik.Platform.Application.CardRuleException("Maya bağlantı tanımı değişti. Yeniden listeleyin.");
        var items = new List<object>();
        foreach (var document in documents)
        {
            // Each document is previewed on its own. A document denied by access is left out. A
            // rule failure becomes a placeholder row that carries the message, has no lines, and
            // has a null sapId when SapWasNull.
            try { items.Add(await store.Preview(document, input.Options, company, ct)); }
            catch (ErpAccessDeniedException) { }
            catch (Allevik.Platform.Application.CardRuleException exception) { items.Add(new { id = document.Id, sap = document.Sap, sapId = document.SapWasNull ? null : document.Sap, uniqueNumber = document.Sap, number = document.Number, documentNumber = document.DocumentNumber, reference = document.Reference, date = document.Date, due = document.Due, customer = document.Customer, customerName = document.CustomerName, total = document.Total, message = exception.Message, warning = "", isReturn = false, lines = Array.Empty<object>() }); }
        }
        return new { items };
    }

    internal async System.Threading.Tasks.Task<object> MayaTransfer(MayaExecute input, System.Threading.CancellationToken ct)
    {
        var context = await MayaAccess("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // The store executes with the active company record and a callback that re-checks Ekle and
        // scope.
        return await Maya(db, context).Execute(input, await IntegrationCompany(ct), async token => await FreshMaya(context, "Ekle", token), ct);
    }
    internal async System.Threading.Tasks.Task<object> MayaEdit(MayaEdit input, System.Threading.CancellationToken ct)
    {
        var context = await MayaAccess("Ekle", ct);
        using var db = formMenu.SirketBaglantisiOlustur();
        await db.OpenAsync(ct);
        // Delegates the edit to the store with the active company record.
        return await Maya(db, context).Edit(input, await IntegrationCompany(ct), ct);
    }
}
