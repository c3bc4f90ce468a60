/*
 * Exposes the AI assistant over five HTTP routes, each requiring authorization. Status, history
 * and chat go to AllevikAiService, and the two report routes build a new AllevikAiReportService
 * per request from injected menu, tools and reader. Every handler runs through Run, which wraps
 * the result in 200 OK and maps known exception types to problem responses.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class AllevikAiEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/allevik-ai/status", async (AllevikAiService service, CancellationToken ct) =>
            await Run(() => service.Status(ct))).RequireAuthorization();
        app.MapGet("/api/allevik-ai/history", async (AllevikAiService service, CancellationToken ct) =>
            await Run(() => service.History(ct))).RequireAuthorization();
        app.MapPost("/api/allevik-ai/chat", async (AllevikAiInput input, AllevikAiService service, CancellationToken ct) =>
            await Run(() => service.Chat(input, ct))).RequireAuthorization();
        // customerId is an optional query value; kind comes from the route and is checked inside
        // the report service.
        app.MapGet("/api/allevik-ai/reports/{kind}/options", async (
                string kind, int? customerId, FormMenu menu, AllevikAiTools tools, SqlCustomerMovementReader reader, CancellationToken ct) =>
            await Run(() => new AllevikAiReportService(menu, tools, reader).Options(kind, customerId, ct))).RequireAuthorization();
        // AsParameters binds MovementRequest's properties as separate request parameters; scope is
        // expected to be the value Options returned.
        app.MapGet("/api/allevik-ai/reports/{kind}/read", async (
                string kind, string scope, [AsParameters] MovementRequest request,
                FormMenu menu, AllevikAiTools tools, SqlCustomerMovementReader reader, CancellationToken ct) =>
            await Run(() => new AllevikAiReportService(menu, tools, reader).Read(kind, scope, request, ct))).RequireAuthorization();
    }

    /// <summary>
    /// ArgumentException here also covers its subclasses, mapped to 400. Exceptions of types not
    /// listed are not caught and propagate out of the handler.
    /// </summary>
    private static async Task<IResult> Run(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException x) { return Results.Problem(title: x.Message, statusCode: x.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Allevik AI işlemi için kullanıcı/şirket veya ERP erişim yetkiniz yok.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (ArgumentException x) { return Results.Problem(title: x.Message, statusCode: 400); }
        catch (Exception x) when (x is HttpRequestException or InvalidDataException or JsonException or TaskCanceledException)
        {
            return Results.Problem(title: "Allevik AI merkez yanıtı alınamadı. Kullanım durumunu yenileyip yeniden deneyin.", statusCode: 503);
        }
        catch (SqlException) { return Results.Problem(title: "Allevik AI için ERP verisi okunamadı.", statusCode: 503); }
    }
}
