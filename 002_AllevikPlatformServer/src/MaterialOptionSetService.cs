/*
 * Serves read and write operations on material option sets by wrapping calls to
 * MaterialOptionSetStore. Reads go through Read, which checks demo mode, authorizes, gathers the
 * add, edit and delete permissions, and returns data along with a Version fingerprint. Writes go
 * through Mutate, which also checks the specific operation permission. It then requires the client
 * to send back a scope equal to the current fingerprint and turns two SQL Server errors into user
 * messages. Both paths call Run, which opens a fresh connection and a serializable transaction for
 * each call and commits only after the store action returns.
 */
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal sealed class MaterialOptionSetService(
    FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    FormMenu menu = menu;
    readonly ErpIdentityService identities = identities;
    readonly ErpDatabaseSettings settings = settings;
    readonly IConfiguration configuration = configuration;

    /// <summary>
    /// Demo mode applies when the database settings are not configured or when the
    /// Platform:ForceDemo configuration value is true.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The fingerprint changes when the user, company id, company code or active period changes; a
    /// null period is passed as a null value.
    /// </summary>
    string Scope => MaterialCardRules.Fingerprint(new Dictionary<string, string>
    {
        ["user"] = menu.AktifKullanici.Id.ToString(),
        ["company"] = menu.AktifSirket.Id.ToString(),
        ["code"] = menu.SirketNo,
        ["year"] = menu.AktifDonem?.ToString()
    });
    /// <summary>
    /// Every permission check goes through the fixed key "1-1-15" with the given operation name.
    /// </summary>
    Task<bool> Can(string operation, CancellationToken ct) => identities.CustomerPermission(menu.AktifKullanici, operation, ct, "1-1-15");

    async Task Authorize(CancellationToken ct)
    {
        // The menu is loaded first because the active user and company number are read from it.
        await menu.YukleAsync(ct);
        var identity = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(identity, menu.SirketNo, ct) || !await Can("Oku", ct)) throw new ErpAccessDeniedException();
    }

    async Task<object> Read(Func<MaterialOptionSetStore, Task<object>> read, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda özellik opsiyon seti kaydı kapalıdır.");
        await Authorize(ct);
        // These three checks run one after another before the data is read, so each read costs
        // three extra permission calls.
        var permissions = new { Add = await Can("Ekle", ct), Edit = await Can("Duzenle", ct), Delete = await Can("Cikar", ct) };
        return new { Data = await Run(read, ct), Version = Scope, Permissions = permissions, Demo = false };
    }

    async Task<T> Run<T>(Func<MaterialOptionSetStore, Task<T>> action, CancellationToken ct)
    {
        // Each call gets its own connection, disposed at the end. If the action throws, the commit
        // is skipped and disposing the transaction rolls back its work.
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = new MaterialOptionSetStore(
            connection, transaction, menu.SirketNo, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName,
            settings.CommandTimeoutSeconds, ct);
        var result = await action(store);
        await transaction.CommitAsync(ct);
        return result;
    }

    async Task<object> Mutate(string operation, string scope, Func<MaterialOptionSetStore, Task<object>> action, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda özellik opsiyon seti kaydı kapalıdır.");
        await Authorize(ct);
        if (!await Can(operation, ct)) throw new ErpAccessDeniedException();
        // A mismatch means the screen was loaded under another user, company or period, for
        // example after the period was switched.
        if (scope != Scope) throw new CardRuleException("Kullanıcı, şirket veya dönem değişti. Ekranı yeniden açın.");
        try { return await Run(action, ct); }
        catch (SqlException e) when (e.Number == 547) { throw new CardRuleException("ERP bağlı kayıt denetimi nedeniyle işlem geri alındı."); }
        catch (SqlException e) when (e.Number == 1205) { throw new CardRuleException("Kayıt başka bir işlem tarafından kullanılıyor. Yenileyip tekrar deneyin."); }
    }

    /// <summary>
    /// In demo mode List returns an empty payload with all permissions false, while every other
    /// read throws inside Read.
    /// </summary>
    internal Task<object> List(CancellationToken ct) => Demo
        ? Task.FromResult<object>(new { Data = Array.Empty<object>(), Version = "demo", Permissions = new { Add = false, Edit = false, Delete = false }, Demo = true })
        : Read(async store => await store.List(), ct);

    internal Task<object> Group(int group, CancellationToken ct) => Read(async store => await store.Group(group), ct);

    internal Task<object> Editor(int group, int feature, CancellationToken ct) => Read(store => store.Editor(group, feature), ct);

    /// <summary>
    /// An Id of 0 marks a new group and needs Ekle permission; any other Id needs Duzenle.
    /// </summary>
    internal Task<object> SaveGroup(MaterialOptionGroupInput input, CancellationToken ct) => Mutate(input.Id == 0 ? "Ekle" : "Duzenle",
        input.Scope, async store => new { Id = await store.SaveGroup(input) }, ct);

    internal Task<object> SaveFeature(int group, MaterialOptionFeatureInput input, CancellationToken ct) => Mutate(input.Id == 0 ? "Ekle" : "Duzenle",
        input.Scope, async store => new { Id = await store.SaveFeature(group, input) }, ct);

    /// <summary>
    /// Copying needs Ekle permission, and the client's Version is passed through to the store.
    /// </summary>
    internal Task<object> CopyGroup(int group, MaterialOptionVersion input, CancellationToken ct) => Mutate("Ekle", input.Scope,
        async store => new { Id = await store.Copy(group, input.Version) }, ct);

    /// <summary>
    /// The response carries the version value returned by the store's delete.
    /// </summary>
    internal Task<object> Delete(int group, int feature, int detail, MaterialOptionVersion input, CancellationToken ct) => Mutate("Cikar", input.Scope,
        async store => new { Version = await store.Delete(group, feature, detail, input.Version) }, ct);
}

/// <summary>
/// Scope must equal the service's current fingerprint for a save to proceed, and an Id of 0
/// requests a new group.
/// </summary>
internal sealed record MaterialOptionGroupInput(int Id, string Name, string Version, string Scope);
