/*
 * Maps three bulk assignment routes for customer cards onto CustomerCardService. The options route
 * reads BulkOptions. Preview and execute send the same CustomerBulkAssignment to AssignBulk and
 * differ only in its boolean flag: false for preview, true for execute. Run wraps each call and
 * maps the listed service exceptions to problem responses.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Seçilmiş carilere toplu atama seçenek, önizleme ve uygulama uçları.
/// </summary>
internal static class CustomerBulkEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet(
            "/api/customer-cards/bulk/options",
            (CustomerCardService service, CancellationToken ct)
                => Run(() => service.BulkOptions(ct)));

        app.MapPost(
            "/api/customer-cards/bulk/preview",
            (CustomerBulkAssignment input, CustomerCardService service, CancellationToken ct)
                => Run(() => service.AssignBulk(input, false, ct)));

        app.MapPost(
            "/api/customer-cards/bulk/execute",
            (CustomerBulkAssignment input, CustomerCardService service, CancellationToken ct)
                => Run(() => service.AssignBulk(input, true, ct)));
    }

    /// <summary>
    /// İş kuralı hataları, yetki kaybı (403), şirket eksikliği (409) ve SQL
    /// hatalarını (503) net anlamlı cevaplarla eşler.
    /// Ham uygulama gövdesi sızdırılmaz.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<object>> action)
    {
        try
        {
            // Results are returned through Results.Ok with the default JSON settings, unlike the
            // automatic closing endpoints, which pass ErpDecimalJson.Api.
            return Results.Ok(await action());
        }
        catch (CardRuleException e)
        {
            return Results.Problem(statusCode: e.Status, detail: e.Message);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(
                statusCode: StatusCodes.Status403Forbidden,
                detail: "Seçili carilerden birine erişim veya düzeltme yetkiniz yok.");
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(
                statusCode: StatusCodes.Status409Conflict,
                detail: "Önce şirket seçin.");
        }
        catch (Microsoft.Data.SqlClient.SqlException)
        {
            // Only these four exception types are translated here, so any other type,
            // ArgumentException included, leaves Run unhandled. SQL errors are reported with a
            // fixed 503 message instead of their own text.
            return Results.Problem(
                statusCode: StatusCodes.Status503ServiceUnavailable,
                detail: "Toplu atama uygulanamadı. Değişiklikler geri alındı.");
        }
    }
}
