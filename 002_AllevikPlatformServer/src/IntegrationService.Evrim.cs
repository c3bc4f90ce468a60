/*
 * Drives the Evrim import pool through EvrimImportStore, whose context carries the user's Admin
 * flag rather than a customer scope. Each method demands the needed Evrim right with DemandEvrim,
 * opens a company connection and delegates to the store. Store writes get a callback that repeats
 * the right check, and pool assignment also requires the refreshed user to be an administrator.
 */
namespace Allevik.Platform.Server;

internal sealed partial class IntegrationService
{
    private const string EvrimProgram = "98-014-01";
    private System.Threading.Tasks.Task<ErpIdentity> DemandEvrim(string operation, System.Threading.CancellationToken ct) => DemandIntegration(EvrimProgram, operation, ct);
    /// <summary>
    /// A new store is made per request, with the company, the user, the admin flag and a protector
    /// whose purpose is specific to Evrim.
    /// </summary>
    private EvrimImportStore EvrimStore(Microsoft.Data.SqlClient.SqlConnection c, ErpIdentity user)
        => new(c, new EvrimImportContext(formMenu.SirketNo, formMenu.AktifSirket.Id, user.Id, user.DisplayName, user.Admin), databaseSettings.CommandTimeoutSeconds, dataProtection.CreateProtector("Allevik.Integrations.Evrim.v1"));

    /// <summary>
    /// These flags let the client enable create, edit and delete actions according to the Ekle,
    /// Duzenle and Cikar rights.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> EvrimContext(System.Threading.CancellationToken ct)
    {
        var user = await DemandEvrim("Oku", ct);
        return new
        {
            create = await identityService.CustomerPermission(user, "Ekle", ct, EvrimProgram),
            edit = await identityService.CustomerPermission(user, "Duzenle", ct, EvrimProgram),
            delete = await identityService.CustomerPermission(user, "Cikar", ct, EvrimProgram),
            admin = user.Admin,
            company = formMenu.SirketNo
        };
    }

    internal async System.Threading.Tasks.Task<object> EvrimList(bool unassigned, System.Threading.CancellationToken ct)
    {
        var user = await DemandEvrim("Oku", ct);
        using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = EvrimStore(c, user);
        // When unassigned is true, only records not yet assigned are returned; otherwise the full
        // list is.
        return unassigned ? await store.Unassigned(ct) : await store.List(ct);
    }

    internal async System.Threading.Tasks.Task<object> EvrimRun(EvrimImportCommand input, bool execute, System.Threading.CancellationToken ct)
    {
        var user = await DemandEvrim(execute ? "Ekle" : "Oku", ct);
        using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The callback only repeats the Ekle check; no scope is compared.
        return await EvrimStore(c, user).Run(input, execute, ct, async token => { await DemandEvrim("Ekle", token); });
    }

    internal async System.Threading.Tasks.Task<object> EvrimSelect(EvrimSelection input, System.Threading.CancellationToken ct)
    {
        var user = await DemandEvrim("Oku", ct);
        using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await EvrimStore(c, user).Selection(input.Ids, input.Unassigned, ct);
    }

    internal async System.Threading.Tasks.Task<object> EvrimCommand(string action, EvrimPoolCommand input, System.Threading.CancellationToken ct)
    {
        // Only "assign" and "delete" are accepted, and this is checked before any right lookup.
        if (action is not ("assign" or "delete")) throw new System.ArgumentException("Evrim komutu geçersiz.");
        // assign needs Duzenle; delete needs Cikar.
        var permission = action == "assign" ? "Duzenle" : "Cikar";
        var user = await DemandEvrim(permission, ct);
        using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = EvrimStore(c, user);
        // For assign, the callback re-reads the user and denies unless Admin is true at that
        // moment, so a user who loses admin status before the store calls back is stopped.
        return action == "assign"
            ? await store.Assign(input, ct, async token => { if (!(await DemandEvrim(permission, token)).Admin) throw new ErpAccessDeniedException(); })
            : await store.Delete(input, ct, async token => { await DemandEvrim(permission, token); });
    }
}
