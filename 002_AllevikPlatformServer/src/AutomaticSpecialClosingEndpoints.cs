/*
 * Exposes four HTTP routes for automatic special account closing. All of them call a single
 * service method, CustomerCardService.AutomaticClosing, and differ only by a mode string: options,
 * preview, execute or preferences. Preview and execute bind an AutomaticSpecialClosingCommand,
 * preferences binds SaveAutomaticClosingOptions, and whichever argument slot is unused is passed
 * as null. Each handler goes through Run, which serializes the result or turns the listed
 * exceptions into problem responses.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Otomatik özel hesap kapatma seçenek, önizleme, uygulama ve tercih uçları.
/// </summary>
internal static class AutomaticSpecialClosingEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet(
            "/api/automatic-special-closing/options",
            (HttpResponse response, CustomerCardService s, CancellationToken ct) =>
            {
                // Options responses are marked no-store so that clients and proxies do not reuse a
                // cached option list.
                response.Headers.CacheControl = "no-store";
                return Run(() => s.AutomaticClosing("options", null, null, ct));
            });

        app.MapPost(
            "/api/automatic-special-closing/preview",
            (AutomaticSpecialClosingCommand input, CustomerCardService s, CancellationToken ct)
                => Run(() => s.AutomaticClosing("preview", input, null, ct)));

        app.MapPost(
            "/api/automatic-special-closing/execute",
            (AutomaticSpecialClosingCommand input, CustomerCardService s, CancellationToken ct)
                => Run(() => s.AutomaticClosing("execute", input, null, ct)));

        // Preferences passes its input in the third argument and null for the command, the reverse
        // of preview and execute.
        app.MapPost(
            "/api/automatic-special-closing/preferences",
            (SaveAutomaticClosingOptions input, CustomerCardService s, CancellationToken ct)
                => Run(() => s.AutomaticClosing("preferences", null, input, ct)));
    }

    /// <summary>
    /// Uygulama hatalarını serileştirilmiş gövde olmadan net HTTP cevaplarına çevirir.
    /// Teşhis metinleri ve ham uygulama gövdeleri sızdırılmaz.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<object>> work)
    {
        try
        {
            // Success is written with Results.Json and the ErpDecimalJson.Api serializer options
            // instead of the default settings used by Results.Ok.
            var value = await work();
            return Results.Json(value, ErpDecimalJson.Api);
        }
        catch (CardRuleException e)
        {
            // Rule violations carry their own HTTP status and message, and both are passed through
            // unchanged.
            return Results.Problem(statusCode: e.Status, detail: e.Message);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(
                statusCode: StatusCodes.Status403Forbidden,
                detail: "Otomatik özel hesap kapatma veya seçilen cari kapsamına erişim yetkiniz bulunmuyor.");
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(
                statusCode: StatusCodes.Status409Conflict,
                detail: "Önce şirket seçin.");
        }
        catch (ArgumentException e)
        {
            return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: e.Message);
        }
        catch (OverflowException)
        {
            return Results.Problem(
                statusCode: StatusCodes.Status409Conflict,
                detail: "Kapatma hesaplaması sayısal sınırı aşıyor. İşlem geri alındı.");
        }
        catch (Microsoft.Data.SqlClient.SqlException)
        {
            // SQL failures become a 503 with a fixed message, so the exception text is not sent to
            // the client. Exceptions of types not listed here propagate out of Run.
            return Results.Problem(
                statusCode: StatusCodes.Status503ServiceUnavailable,
                detail: "Otomatik kapatma kaydı tamamlanamadı. Şema ve işlem durumunu denetleyip önizlemeyi yenileyin.");
        }
    }
}
