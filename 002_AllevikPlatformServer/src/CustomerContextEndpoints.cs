/*
 * Maps the customer-context routes onto CustomerCardService: orders, state, a preview/execute pair
 * for CustomerContextCommand, and a read/submit pair for special account closing. Preview and
 * execute share one service method and differ by a boolean flag. The two closing routes share
 * ContextClosing and differ by whether a command is passed. Each handler runs through Run, which
 * returns the result with Results.Ok or converts the listed exceptions into error responses.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Cari bağlamındaki sipariş, önizleme/uygulama, durum ve özel hesap
/// kapatma uçları.
/// </summary>
internal static class CustomerContextEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The {customer:int} constraint stops non-integer segments from matching this route. The
        // handler also receives OrderEditorService and passes it to ContextOrders. It sets
        // no-store so that order lists are not served from a cache.
        app.MapGet(
            "/api/customer-cards/context/orders/{customer:int}",
            (int customer, HttpResponse response, CustomerCardService service, OrderEditorService orders, CancellationToken ct) =>
            {
                response.Headers.CacheControl = "no-store";
                return Run(() => service.ContextOrders(customer, orders, ct));
            });

        app.MapPost(
            "/api/customer-cards/context/preview",
            (CustomerContextCommand input, CustomerCardService service, CancellationToken ct)
                => Run(() => service.ContextCommand(input, false, ct)));

        // There is no route parameter, so id is bound from the query string; for example,
        // /api/customer-cards/context/state?id=42 passes 42.
        app.MapGet(
            "/api/customer-cards/context/state",
            (int id, CustomerCardService service, CancellationToken ct)
                => Run(() => service.ContextState(id, ct)));

        app.MapPost(
            "/api/customer-cards/context/execute",
            (CustomerContextCommand input, CustomerCardService service, CancellationToken ct)
                => Run(() => service.ContextCommand(input, true, ct)));

        app.MapGet(
            "/api/customer-cards/context/closing/{customer:int}",
            (int customer, CustomerCardService service, CancellationToken ct)
                => Run(() => service.ContextClosing(customer, null, ct)));

        // The customer id is taken from the command body rather than the route. The non-null
        // command sets this submit apart from the GET read above, which passes null.
        app.MapPost(
            "/api/customer-cards/context/closing",
            (SpecialAccountClosingCommand input, CustomerCardService service, CancellationToken ct)
                => Run(() => service.ContextClosing(input.CustomerId, input, ct)));
    }

    /// <summary>
    /// İş kuralı hataları, geçersiz girdiler (400), yetki kaybı (403), şirket
    /// eksikliği (409) ve SQL hatalarını (503) net anlamlı cevaplarla
    /// eşler. Ham uygulama gövdesi sızdırılmaz.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<object>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (CardRuleException e)
        {
            return Results.Problem(statusCode: e.Status, detail: e.Message);
        }
        catch (ArgumentException e)
        {
            // Invalid arguments return a 400 with a plain object holding an error field, rather
            // than the problem-details body used by the other branches.
            return Results.BadRequest(new { error = e.Message });
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(
                statusCode: StatusCodes.Status403Forbidden,
                detail: "Cari veya seçili işlem için yetkiniz yok.");
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(
                statusCode: StatusCodes.Status409Conflict,
                detail: "Önce şirket seçin.");
        }
        catch (Microsoft.Data.SqlClient.SqlException)
        {
            return Results.Problem(
                statusCode: StatusCodes.Status503ServiceUnavailable,
                detail: "Cari işlemi uygulanamadı. Değişiklikler geri alındı.");
        }
    }
}
