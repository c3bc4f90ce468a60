/*
 * Runs the currency-type screen under menu permission code 4-1-8. CurrencyTypeService checks
 * rights and passes reads and writes to CurrencyTypeStore on the company connection.
 * CurrencyTypeEndpoints maps one GET and three POST routes onto List and Write. In demo mode,
 * meaning the database is not configured or Platform:ForceDemo is set, only reading is allowed,
 * and List returns an empty payload with every edit flag false. Write serves save, delete and
 * reset-to-defaults, which differ only in whether rows, id or reset is set.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>Döviz türleri listesini ve kayıt, silme, öndeğer işlemlerini yetki denetimiyle yürütür.</summary>
internal sealed class CurrencyTypeService(
    FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Combines user id, company id, company number and a fixed suffix. For example, user 12,
    /// company 3 and number 1 give "12:3:1:currency-types".
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}:currency-types";
    private async Task<bool> Permission(string field, CancellationToken ct)
    {
        // Demo mode makes no database call, and only "Oku" is granted.
        if (Demo) return field == "Oku";
        // The menu must be loaded before AktifKullanici is read. A missing user, or a company the
        // user may not use, throws instead of returning false, so that exception also escapes the
        // canAdd/canEdit/canDelete lookups.
        await menu.YukleAsync(ct);
        ErpIdentity user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(user, field, ct, "4-1-8");
    }
    private async Task Demand(string field, CancellationToken ct)
    {
        if (!await Permission(field, ct)) throw new ErpAccessDeniedException();
    }
    private CurrencyTypeStore Store(SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds, Scope);
    internal async Task<object> List(CancellationToken ct)
    {
        await Demand("Oku", ct);
        if (Demo) return new { demo = true, version = "", dbo_DOVIZ = Array.Empty<object>(), permissions = new { canAdd = false, canEdit = false, canDelete = false } };
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        CurrencyTypeStore s = Store(c);
        List<Dictionary<string, object?>> rows = await s.Read(null, ct);
        // Each flag is a separate Permission call, and each call repeats the load and the company
        // check.
        return new { demo = false, dbo_DOVIZ = rows, version = s.Version(rows), permissions = new { canAdd = await Permission("Ekle", ct),
            canEdit = await Permission("Duzenle", ct), canDelete = await Permission("Cikar", ct) } };
    }
    internal async Task<object> Write(string version, CurrencyTypeChange[]? rows, int? id, bool reset, CancellationToken ct)
    {
        // Only read rights are checked up front. The specific Ekle/Duzenle/Cikar check runs inside
        // Mutate through the callback, on the store's transaction tx.
        await Demand("Oku", ct);
        if (Demo) throw new ErpAccessDeniedException();
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using SqlConnection system = menu.SistemBaglantisiOlustur();
        await Store(c).Mutate(version, rows, id, reset, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, (tx, field) =>
            ErpProgramAuthorization.Demand(c, tx, system.Database, menu.AktifKullanici!.Id, menu.SirketNo, "4-1-8", field, settings.CommandTimeoutSeconds, ct), ct);
        return new { ok = true };
    }
}
internal static class CurrencyTypeEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/currency-types", (CurrencyTypeService s, CancellationToken ct) => Result(() => s.List(ct)));
        // Save sends rows, delete sends an id, and defaults sends reset=true. Each route passes
        // back the version string the client got from List.
        app.MapPost("/api/currency-types/save", (CurrencyTypeSave i, CurrencyTypeService s, CancellationToken ct) => Result(() => s.Write(i.Version, i.Rows, null, false, ct)));
        app.MapPost("/api/currency-types/delete", (CurrencyTypeCommand i, CurrencyTypeService s, CancellationToken ct) => Result(() => s.Write(i.Version, null, i.Id, false, ct)));
        app.MapPost("/api/currency-types/defaults", (CurrencyTypeCommand i, CurrencyTypeService s, CancellationToken ct) => Result(() => s.Write(i.Version, null, null, true, ct)));
    }

    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // ArgumentException becomes 400 with its message, and CardRuleException uses its own
        // status. Access denial becomes 403, and a missing company selection becomes 409. An
        // SqlException becomes 409 and reports its error number. Any other exception is not caught
        // here.
        try { return Results.Ok(await action()); }
        catch (ArgumentException debug) { return Results.BadRequest(new { message = debug.Message }); }
        catch (CardRuleException debug) { return Results.Problem(statusCode: debug.Status, detail: debug.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Döviz türleri işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException debug) { return Results.Problem(statusCode: 409, detail: $"Web App · Döviz türleri işlemi geri alındı (SQL {debug.Number}). Listeyi yenileyin."); }
    }
}
