/*
 * Serves the lot card and lot movement endpoints: each route hands its work to Run, which turns
 * the service's exceptions into HTTP problems. Every operation goes through Use, which checks the
 * user's read access to the kind's program and, for a change, the operation's right, then opens
 * the company connection and one serializable transaction around a LotStore. Card reads and writes
 * also pass Typed, so a card of the other type is refused even when the store would return it.
 * Movements are keyed by the lot card and checked against it before they are read or added.
 */
using System.Data;
using System.Text.Json;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>A lot card to write: Id 0 adds one; Values are the card fields LotCardRules.Fields names.</summary>
internal sealed record LotCardSave(int Id, Dictionary<string, JsonElement>? Values);

/// <summary>A lot movement to add: the incoming and outgoing amounts net to one signed movement.</summary>
internal sealed record LotMovementAdd(int LotId, DateTime Date, decimal Incoming, decimal Outgoing, string? Note);

/// <summary>
/// The lot cards (19-1-1 finished and semi-finished products, 19-1-2 raw materials) and the lot
/// movements (19-2-4) over LotStore: the user reads the kind's program in the session's company and
/// holds the operation's right for a change; each call runs on the company connection in one
/// transaction. A card of the other type is access denied, as on the lot label.
/// </summary>
internal sealed class LotCardService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings)
{
    /// <summary>
    /// The literal movements segment is more specific than {kind}, so ASP.NET Core routing sends
    /// /api/lots/movements/5 to Movements, not to Card.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/lots/movements/{lot:int}", (int lot, LotCardService s, CancellationToken ct) => Run(() => s.Movements(lot, ct)));
        app.MapPost("/api/lots/movements", (LotMovementAdd input, LotCardService s, CancellationToken ct) => Run(() => s.AddMovement(input, ct)));
        app.MapGet("/api/lots/{kind}", (string kind, string? search, LotCardService s, CancellationToken ct) => Run(() => s.List(kind, search ?? "", ct)));
        app.MapGet("/api/lots/{kind}/{id:int}", (string kind, int id, LotCardService s, CancellationToken ct) => Run(() => s.Card(kind, id, ct)));
        app.MapPost("/api/lots/{kind}/save", (string kind, LotCardSave input, LotCardService s, CancellationToken ct) => Run(() => s.Save(kind, input, ct)));
    }

    /// <summary>
    /// Any operation other than "Oku" also needs the user's right for that operation on the
    /// program.
    /// </summary>
    async Task<object> Use(string kind, string operation, Func<LotStore, ErpIdentity, Task<object>> action, CancellationToken ct)
    {
        var program = LotCardRules.Program(kind);
        var (user, access) = await identities.ReadAccessAsync(menu, program, ct);
        if (operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, program)) throw new ErpAccessDeniedException();
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // If action throws, CommitAsync is skipped and disposing the uncommitted transaction rolls
        // it back, which is what Run's SqlException message reports.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The store gets the user's access, so Card and List filter by material scope.
        var result = await action(new LotStore(connection, transaction, menu.SirketNo, settings.CommandTimeoutSeconds, access), user);
        await transaction.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Card already refuses cards outside the company or material scope; this adds the TURU check
    /// for the kind.
    /// </summary>
    static async Task<Dictionary<string, object?>> Typed(LotStore store, int type, int id, CancellationToken ct)
    {
        var card = await store.Card(id, ct);
        return LotStore.I(card, "TURU") == type ? card : throw new ErpAccessDeniedException();
    }

    internal Task<object> List(string kind, string search, CancellationToken ct)
    {
        var type = LotCardRules.Type(kind);
        return Use(kind, "Oku", async (store, _) => await store.List(type, search, ct), ct);
    }

    internal Task<object> Card(string kind, int id, CancellationToken ct)
    {
        var type = LotCardRules.Type(kind);
        return Use(kind, "Oku", async (store, _) => await Typed(store, type, id, ct), ct);
    }

    internal Task<object> Save(string kind, LotCardSave input, CancellationToken ct)
    {
        // The type check runs before Use, so a mismatched TURU is refused before any database
        // work.
        var type = LotCardRules.Type(kind);
        var values = LotCardRules.Normalize(input.Values);
        if (Convert.ToInt32(values["TURU"]) != type) throw new ErpAccessDeniedException();
        // Id 0 needs the add right and any other Id needs the edit right.
        return Use(kind, input.Id == 0 ? "Ekle" : "Duzenle", async (store, _) =>
        {
            // An edit first checks that the stored card is of this kind; a new card is stamped
            // with the session's company.
            if (input.Id != 0) await Typed(store, type, input.Id, ct);
            else values["FIRMA"] = menu.SirketNo;
            // The last argument tells Validate that the row is a new one.
            SqlRecordSchema.Validate(await store.Schema("TBL_DEPO_LOTURUNYERI", ct), values, input.Id == 0);
            // Write returns the card's id, whether the row was updated or inserted.
            var id = await store.Write("TBL_DEPO_LOTURUNYERI", input.Id, values, ct);
            // The written card must still be the company's, of this type and its material in scope.
            await Typed(store, type, id, ct);
            return new { id };
        }, ct);
    }

    /// <summary>
    /// Movements use the program that LotCardRules gives for "movements", whatever the card's type.
    /// </summary>
    internal Task<object> Movements(int lot, CancellationToken ct) => Use("movements", "Oku", async (store, _) =>
    {
        // The result is unused; the call only throws when the lot is outside the company or
        // material scope.
        await store.Card(lot, ct);
        return await store.Rows("SELECT * FROM dbo.TBL_DEPO_LOTHAREKET WHERE LOTURUNYERIID=@id ORDER BY TARIH,ID", ct, ("@id", lot));
    }, ct);

    internal Task<object> AddMovement(LotMovementAdd input, CancellationToken ct)
    {
        // The lot lists compute balance as SUM(ANAMIKTAR*TUR), so quantity and flag together carry
        // the movement's direction.
        var (quantity, flag) = LotCardRules.Movement(input.Incoming, input.Outgoing);
        return Use("movements", "Ekle", async (store, user) =>
        {
            // The lot number and product code are copied from the card, so they always match
            // LOTURUNYERIID.
            var lot = await store.Card(input.LotId, ct);
            var values = new Dictionary<string, object?>
            {
                ["LOTNO"] = LotStore.S(lot, "LOTNO"), ["LOTURUNYERIID"] = input.LotId, ["URUNKODU"] = LotStore.S(lot, "URUNKODU"),
                ["ANAMIKTAR"] = quantity, ["TUR"] = flag, ["TARIH"] = input.Date, ["EKACIKLAMA"] = input.Note ?? "",
                ["EkleyenKullanici"] = user.DisplayName, ["EkleyenTerminal"] = "Web App"
            };
            SqlRecordSchema.Validate(await store.Schema("TBL_DEPO_LOTHAREKET", ct), values, true);
            // The id 0 makes Write insert a row.
            return new { id = await store.Write("TBL_DEPO_LOTHAREKET", 0, values, ct) };
        }, ct);
    }

    /// <summary>
    /// Each exception type becomes its own status: a CardRuleException keeps its own status, an
    /// ArgumentException is a 400 with an error body, and a SqlException is a 503.
    /// </summary>
    static async Task<IResult> Run(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Lot kartı veya seçili işlem için yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException) { return Results.Problem(statusCode: 503, detail: "Lot işlemi uygulanamadı. Değişiklikler geri alındı."); }
    }
}
