/*
 * Serves the customer map over HTTP through four endpoints: list, read a location, save a location
 * and read risk. Each endpoint wraps its work in Run, which turns known exceptions into HTTP
 * results, and in Use, which checks the edition and configuration before opening a store. Use then
 * reads the user's access for program 4-1-1 and, for a save, checks the customer write right. It
 * opens a company connection and passes a CustomerMapStore bound to it, with the access and user,
 * to the endpoint's action.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The customer map over CustomerMapStore: the cards and branches the user reads on the customer
/// card (4-1-1), their locations and risk; a location change needs the card's edit right. Map
/// features need the Professional edition, as the order location does.
/// </summary>
internal sealed class CustomerMapService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, IErpEditionLicense edition)
{
    internal static void Map(WebApplication app)
    {
        // A missing search becomes an empty string and a missing customer becomes 0 before they
        // reach the store.
        app.MapGet("/api/customer-cards/map", (string? search, int? customer, CustomerMapService s, CancellationToken ct) =>
            Run(() => s.Use(false, async (store, access, _) => (object)await store.List(access, search ?? "", customer ?? 0, ct), ct)));
        // A missing branch becomes 0, which the location record treats as the customer card
        // itself.
        app.MapGet("/api/customer-cards/map/location/{customer:int}", (int customer, int? branch, CustomerMapService s, CancellationToken ct) =>
            Run(() => s.Use(false, (store, access, _) => store.Location(customer, branch ?? 0, access, ct), ct)));
        // This is the only route that passes edit as true, so it is the only one that needs the
        // customer write right; on success it answers with saved set to true.
        app.MapPost("/api/customer-cards/map/location", (CustomerMapLocationSave input, CustomerMapService s, CancellationToken ct) =>
            Run(() => s.Use(true, async (store, access, user) => { await store.Save(input, access, user.Id, user.DisplayName, ct); return (object)new { saved = true }; }, ct)));
        app.MapGet("/api/customer-cards/map/risk/{customer:int}", (int customer, CustomerMapService s, CancellationToken ct) =>
            Run(() => s.Use(false, async (store, access, _) => (object)await store.Risk(customer, access, ct), ct)));
    }

    async Task<object> Use(bool edit, Func<CustomerMapStore, CustomerAccess, ErpIdentity, Task<object>> action, CancellationToken ct)
    {
        // The edition check runs first, so an unlicensed server answers 403 even when it is also
        // unconfigured.
        if (!edition.Professional()) throw new CardRuleException("Harita özellikleri Professional sürüm gerektirir.", 403);
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Örnek ortamda cari harita kullanılamıyor.", 409);
        var (user, access) = await identities.ReadAccessAsync(menu, "4-1-1", ct);
        // Read access for 4-1-1 has already been checked at this point; the write right is asked
        // for only when editing.
        if (edit && !await identities.CanWriteCustomerAsync(user, true, ct)) throw new ErpAccessDeniedException();
        // The connection is disposed when the action's task completes, so the store handed to the
        // action is usable only inside that action.
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await action(new CustomerMapStore(connection, menu.SirketNo, settings.CommandTimeoutSeconds), access, user);
    }

    /// <summary>
    /// Only the five listed exception types are turned into responses; any other exception
    /// propagates, and a SqlException becomes 503.
    /// </summary>
    static async Task<IResult> Run(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Cari veya seçili işlem için yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Cari harita işlemi uygulanamadı. Değişiklikler geri alındı."); }
    }
}
