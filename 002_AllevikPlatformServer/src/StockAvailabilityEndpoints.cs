/*
 * Maps the stock availability options and report routes, wrapping each service call so that known
 * failures become HTTP problem results.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class StockAvailabilityEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/stock-availability/options", async (StockAvailabilityService service, CancellationToken ct) => await Result(() => service.Options(ct)));
        app.MapPost("/api/stock-availability", async (StockConsoleFilter filter, StockAvailabilityService service, CancellationToken ct) => await Result(() => service.Report(filter, ct)));
    }
    /// <summary>
    /// Awaits the action and returns 200 with its value; ArgumentException gives 400,
    /// CardRuleException its own status, missing ERP rights 403 and an unselected company 409,
    /// while other exception types propagate.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException exception) { return Results.BadRequest(new { exception.Message }); }
        catch (CardRuleException exception) { return Results.Problem(statusCode: exception.Status, detail: exception.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Konsol için stok, malzeme, alınan/verilen sipariş ve tutarsal alan okuma yetkileri gereklidir."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException exception) { return Results.Problem(statusCode: 503, detail: exception.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : "Reel / Olası Stok konsolu okunamadı. Kısmi sonuç üretilmedi."); }
    }
}
