/*
 * Exposes transport directory records over HTTP, with the record kind taken from the `{kind}`
 * route segment. Each of the five routes hands its arguments and cancellation token to
 * `TransportDirectoryService`. `Result` then turns the service's value into a 200 response and
 * known exception types into error responses.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class TransportEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/transport/{kind}/{id:int}/delete-preview",
            (string kind, int id, TransportDirectoryService service, CancellationToken ct) =>
            Result<object>(() => service.DeletePreview(kind, id, ct)));
        app.MapPost("/api/transport/{kind}/delete",
            (string kind, TransportDelete input, TransportDirectoryService service, CancellationToken ct) =>
            Result<object>(() => service.Delete(kind, input, ct)));
        app.MapGet("/api/transport/{kind}", (string kind, TransportDirectoryService service, CancellationToken ct) =>
            Result<object>(() => service.List(kind, ct)));
        app.MapGet("/api/transport/{kind}/{id:int}", (string kind, int id, TransportDirectoryService service,
                CancellationToken ct) =>
            Result<object>(() => service.Open(kind, id, ct)));
        app.MapPost("/api/transport/{kind}", (string kind, TransportSave input, TransportDirectoryService service,
                CancellationToken ct) =>
            Result<object>(() => service.Save(kind, input, ct)));
    }

    /// <summary>
    /// Awaits the action and returns its value as 200. `ArgumentException` becomes a 400 whose JSON
    /// body carries the message. `CardRuleException` keeps its own status code. Denied access maps
    /// to 403, a missing company selection to 409, and SQL failures to 503. Any other exception
    /// type is not caught here.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException exception) { return Results.BadRequest(new { message = exception.Message }); }
        catch (CardRuleException exception) { return Results.Problem(detail: exception.Message, statusCode: exception.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Taşıyıcı rehberi veya işlem için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException exception) { return Results.Problem(detail: $"Taşıyıcı bilgileri işlenemedi (SQL {exception.Number}).", statusCode: 503); }
    }
}
