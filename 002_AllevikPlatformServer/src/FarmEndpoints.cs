/*
 * Maps the farm HTTP routes onto FarmService, passing the route's mode through unchanged and
 * wrapping every handler in Result. Result serializes whatever the service returns and turns each
 * known exception into a problem response. Rule errors keep their own status, bad arguments and
 * numeric overflow give 400, denied access 403, a missing company choice 409, and any SQL error
 * 503.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The farm screens by mode (species 35-1-001, animals 35-1-002, feed 35-2-001, FarmRules.Program)
/// under /api/farm/{mode}.
/// </summary>
internal static class FarmEndpoints
{
    internal static void Map(WebApplication app)
    {
        // With only the mode segment this lists the mode's records; the two-segment GET below is a
        // separate route.
        app.MapGet("/api/farm/{mode}", (string mode, FarmService s, CancellationToken ct) => Result(() => s.List(mode, ct)));
        // Actions: card, editor, lookup, price, all-animals, resolve-material, lots. Missing query
        // values are 0 or empty.
        app.MapGet("/api/farm/{mode}/{action}", (string mode, string action, int? id, string? field, string? search, DateTime? date, FarmService s, CancellationToken ct)
            => Result(() => s.Read(mode, action, id ?? 0, field ?? "", search ?? "", date, ct)));
        // A save posts a FarmSave body to the bare mode route, so it never clashes with the
        // literal "unit" and "command" routes, which have an extra segment.
        app.MapPost("/api/farm/{mode}", (string mode, FarmSave input, FarmService s, CancellationToken ct) => Result(() => s.Save(mode, input, ct)));
        // Unit changes take their own FarmUnitChange body instead of a FarmSave.
        app.MapPost("/api/farm/{mode}/unit", (string mode, FarmUnitChange input, FarmService s, CancellationToken ct) => Result(() => s.ChangeUnit(mode, input, ct)));
        // Commands share the same error mapping, so a failed SQL command still answers 503.
        app.MapPost("/api/farm/{mode}/command", (string mode, FarmCommand input, FarmService s, CancellationToken ct) => Result(() => s.Command(mode, input, ct)));
    }

    /// <summary>As the slaughter animal group's: decimals as the ERP writes them, SQL 207/208 ask for the update.</summary>
    private static async Task<IResult> Result(Func<Task<object>> action) { try { return Results.Json(await action(), ErpDecimalJson.Api); } catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); } catch (ArgumentException e) { return Results.Problem(statusCode: 400, detail: e.Message); } catch (OverflowException) { return Results.Problem(statusCode: 400, detail: "Sayısal değer ERP aralığını aşıyor."); } catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Çiftlik kaydı için yetkiniz bulunmuyor."); } catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); } catch (SqlException e) { return Results.Problem(statusCode: 503, detail: e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : $"Web App · Çiftlik işlemi tamamlanamadı (SQL {e.Number}). İşlem geri alındı."); } }
}
