/*
 * Guards farm screens with permission and session checks, then hands the work to a FarmStore bound
 * to the current company connection. Each public entry point first demands the "Oku" operation and
 * then any write right it needs. Outside demo mode, that check loads the menu and verifies company
 * access. Store reads the company row over a separate system connection before building the
 * FarmStore. Save and Command also reject input whose Scope no longer matches the active user and
 * company.
 */
namespace Allevik.Platform.Server;

/// <summary>Farm's host policy, kept apart from the established service Access facade.</summary>
internal sealed class FarmService(FormMenu menu, ErpIdentityService identities,
    ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
{
    /// <summary>
    /// Demo mode is on when database settings are not configured or when Platform:ForceDemo is
    /// true.
    /// </summary>
    private bool Demo => !settings.Configured
        || Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(config, "Platform:ForceDemo");

    /// <summary>
    /// For example, user 5, company 2 and company number "001" give "5:2:001". Save and Command
    /// compare their input against this value.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";

    /// <summary>
    /// In demo mode only "Oku" is granted. Otherwise the company-access check runs first and throws
    /// on failure; only after it passes is the per-operation customer permission for the mode's
    /// program returned.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Permission(string mode, string operation,
        System.Threading.CancellationToken ct)
    {
        var program = Application.FarmRules.Program(mode);
        if (Demo)
        {
            return operation == "Oku";
        }

        await menu.YukleAsync(ct);
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct))
        {
            throw new ErpAccessDeniedException();
        }

        return await identities.CustomerPermission(menu.AktifKullanici, operation, ct, program);
    }

    private async System.Threading.Tasks.Task Demand(string mode, string op,
        System.Threading.CancellationToken ct)
    {
        if (!await Permission(mode, op, ct))
        {
            throw new ErpAccessDeniedException();
        }
    }

    /// <summary>
    /// The caller owns and disposes `c`. The system connection opened here lives only for the
    /// policy lookup.
    /// </summary>
    private async System.Threading.Tasks.Task<FarmStore> Store(Microsoft.Data.SqlClient.SqlConnection c,
        System.Threading.CancellationToken ct)
    {
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var rows = await SqlRowReader.Read(system, null,
            "SELECT * FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct,
            ("@id", menu.AktifSirket.Id));
        // Single throws unless exactly one company row matches the active company Id.
        var policy = System.Linq.Enumerable.Single(rows);

        return new FarmStore(c, new FarmContext(menu.SirketNo, menu.AktifKullanici.Id,
            menu.AktifKullanici.DisplayName, Scope, await menu.CariYetkileriniYukleAsync(ct),
            menu.BolumNo ?? ""), settings.CommandTimeoutSeconds, policy);
    }

    internal async System.Threading.Tasks.Task<object> List(string mode,
        System.Threading.CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo)
        {
            return new { Rows = System.Array.Empty<object>(), Scope = "demo", Demo = true,
                Rights = new { Add = false, Edit = false, Delete = false } };
        }

        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        // Each right makes its own Permission call, so menu loading and company checks repeat for
        // Add, Edit and Delete.
        return new { Rows = await store.List(mode, ct), Scope, Demo = false, Rights = new {
            Add = await Permission(mode, "Ekle", ct),
            Edit = await Permission(mode, "Duzenle", ct),
            Delete = await Permission(mode, "Cikar", ct) } };
    }

    internal async System.Threading.Tasks.Task<object> Read(string mode, string action, int id,
        string field, string search, System.DateTime? date, System.Threading.CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo)
        {
            throw new Application.CardRuleException("Örnek ortamda çiftlik kaydı bulunmuyor.", 409);
        }

        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        // Price and all-animals use today when no date is given, while lookup receives the date as
        // it is, possibly null. Any other action throws ArgumentException.
        return action switch
        {
            "card" => await store.Card(mode, id, ct),
            "editor" => await store.Editor(ct),
            "lookup" => await store.Lookup(field, search, ct, date),
            "price" => await store.Price(id, field, date ?? System.DateTime.Today, ct),
            "all-animals" => await store.AllAnimals(date ?? System.DateTime.Today, ct),
            "resolve-material" => await store.ResolveMaterial(field, search, ct),
            "lots" => await store.LotChoices(id, search, ct),
            _ => throw new System.ArgumentException("Çiftlik komutu geçersiz.")
        };
    }

    internal async System.Threading.Tasks.Task<object> Save(string mode, FarmSave input,
        System.Threading.CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        // A positive Id means an edit and needs "Duzenle"; zero or a negative Id means an insert
        // and needs "Ekle".
        await Demand(mode, input.Id > 0 ? "Duzenle" : "Ekle", ct);
        // Editing a species record also requires "Ekle".
        if (mode == "species" && input.Id > 0)
        {
            await Demand(mode, "Ekle", ct);
        }

        // A stale Scope from a screen opened under another user or company is rejected with 409.
        if (Demo || input.Scope != Scope)
        {
            throw new Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",
                409);
        }

        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        return await store.Save(mode, input, ct);
    }

    /// <summary>
    /// Only the "Oku" right is demanded here before the unit change goes to the store.
    /// </summary>
    internal async System.Threading.Tasks.Task<object> ChangeUnit(string mode, FarmUnitChange input,
        System.Threading.CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo)
        {
            throw new Application.CardRuleException("Örnek ortamda malzeme bulunmuyor.", 409);
        }

        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        return await store.ChangeUnit(input, ct);
    }

    internal async System.Threading.Tasks.Task<object> Command(string mode, FarmCommand input,
        System.Threading.CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        // "delete" needs "Cikar", "bulk" needs "Ekle", and every other action needs "Duzenle".
        await Demand(mode, input.Action == "delete"
            ? "Cikar" : input.Action == "bulk" ? "Ekle" : "Duzenle", ct);
        if (Demo || input.Scope != Scope)
        {
            throw new Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",
                409);
        }

        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var store = await Store(c, ct);
        return await store.Command(mode, input, ct);
    }
}
