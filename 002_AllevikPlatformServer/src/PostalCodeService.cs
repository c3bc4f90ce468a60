/*
 * Serves postal-code listing and edits for the active company under program code "99-011". When
 * database settings are not configured or Platform:ForceDemo is set, only reading is allowed, List
 * returns an empty payload marked unavailable, and Write is refused. List returns rows, cities,
 * districts, a version computed by the store and the user's add, edit and delete rights. Write
 * checks read access, then lets the store run the change and call back for field-specific
 * authorization within its transaction.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class PostalCodeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    IConfiguration configuration)
{
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Combines user, company id, company number and feature name into the key passed to the store.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:postal-codes";
    private async Task<bool> Permission(string field, CancellationToken ct)
    {
        // In demo mode only "Oku" is granted, without loading the menu or touching the database.
        if (Demo) return field == "Oku";
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(user, field, ct, "99-011");
    }
    private async Task Demand(string field, CancellationToken ct)
    { if (!await Permission(field, ct)) throw new ErpAccessDeniedException(); }
    private PostalCodeStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds, Scope);
    internal async Task<object?> List(CancellationToken ct)
    {
        await Demand("Oku", ct);
        if (Demo) return new { unavailable = true, version = "", rows = Array.Empty<object>(), cities = Array.Empty<object>(), districts = Array.Empty<object>(), permissions = new { canAdd = false, canEdit = false, canDelete = false } };
        // One open connection serves the rows, cities and districts queries.
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = Store(c);
        var rows = await store.Read(null, ct);
        var cities = await SqlRowReader.Read(c, null, "SELECT PlakaNo id,CONVERT(varchar(10),PlakaNo) code,SehirAdi name,UlkeKodu country FROM dbo.Sehirler ORDER BY PlakaNo", settings.CommandTimeoutSeconds, ct);
        var districts = await SqlRowReader.Read(c, null, "SELECT Id id,IlceKodu code,IlceAdi name FROM dbo.Ilceler ORDER BY Id", settings.CommandTimeoutSeconds, ct);
        // Each permission flag calls Permission again, reloading the menu and checking company
        // access each time.
        return new { unavailable = false, version = store.Version(rows), rows, cities, districts,
            permissions = new { canAdd = await Permission("Ekle", ct), canEdit = await Permission("Duzenle", ct), canDelete = await Permission("Cikar", ct) } };
    }
    internal async Task<object?> Write(string version, PostalCodeChange[]? rows, int? id, bool defaults, CancellationToken ct)
    {
        await Demand("Oku", ct); if (Demo) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // This connection is not opened here; only its Database name is passed to the
        // authorization callback.
        using var system = menu.SistemBaglantisiOlustur();
        await Store(c).Mutate(version, rows, id, defaults, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName,
            (tx, field) => ErpProgramAuthorization.Demand(c, tx, system.Database, menu.AktifKullanici.Id, menu.SirketNo, "99-011", field, settings.CommandTimeoutSeconds, ct), ct);
        return new { ok = true };
    }
}
