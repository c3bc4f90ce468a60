/*
 * Registers the CRM HTTP routes. Each route resolves its service from dependency injection and
 * passes the call to Result, which awaits the work and returns either a 200 response with the
 * result or a problem response whose status depends on the exception type. Ticket creation and
 * replies skip automatic body binding and use TicketInput, which raises the request size limit
 * before deserializing.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class CrmEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/crm/tickets", (CrmTicketService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/crm/tickets/version-offer", (CrmTicketService s, CancellationToken ct) => Result(() => s.VersionOffer(ct)));
        app.MapPost("/api/crm/tickets/version-offer", (VersionOfferWrite input, HttpContext context, CrmTicketService s, CancellationToken ct) => Result(() => s.CreateVersionOffer(input, context, ct)));
        app.MapGet("/api/crm/tickets/defaults", (CrmTicketService s, CancellationToken ct) => Result(() => s.Defaults(ct)));
        app.MapGet("/api/crm/tickets/{id:int}/messages", (int id, CrmTicketService s, CancellationToken ct) => Result(() => s.Messages(id, ct)));
        // The body is read by hand inside the async lambda so the larger size limit is set first,
        // and a read or JSON failure is raised inside Result, which maps it.
        app.MapPost("/api/crm/tickets", (HttpContext context, CrmTicketService s, CancellationToken ct) => Result(async () => await s.Create(await TicketInput<CrmTicketWrite>(context, ct), ct)));
        app.MapPost("/api/crm/tickets/reply", (HttpContext context, CrmTicketService s, CancellationToken ct) => Result(async () => await s.Reply(await TicketInput<CrmTicketReply>(context, ct), ct)));
        // The frame lookup is wrapped in a lambda, so it runs against this request only if the
        // service calls it.
        app.MapGet("/api/crm/tracking/options", (HttpContext context, CrmTrackingService s, WebMapFrameHost frames, CancellationToken ct) => Result(() => s.Options("", ct, () => frames.ForRequest(context.Request))));
        // [AsParameters] fills the query record's properties from the request, mainly the query
        // string.
        app.MapGet("/api/crm/tracking", ([AsParameters] CrmTrackingQuery input, CrmTrackingService s, CancellationToken ct) => Result(() => s.Read(input, ct)));
        app.MapGet("/api/crm/visits/options", (CrmVisitService s, CancellationToken ct) => Result(() => s.Options(ct)));
        app.MapGet("/api/crm/visits", ([AsParameters] CrmVisitQuery input, CrmVisitService s, CancellationToken ct) => Result(() => s.Read(input, ct)));
        app.MapGet("/api/crm/history/options", (CrmHistoryService s, CancellationToken ct) => Result(() => s.Options(ct)));
        app.MapGet("/api/crm/history", ([AsParameters] CrmHistoryQuery input, CrmHistoryService s, CancellationToken ct) => Result(() => s.Read(input, ct)));
        app.MapGet("/api/crm/finance", (CrmFinanceService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/crm/finance/{id:int}", (int id, CrmFinanceService s, CancellationToken ct) => Result(() => s.Card(id, ct)));
        app.MapPost("/api/crm/finance", (CrmSave input, CrmFinanceService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/crm/finance/delete", (CrmCommand input, CrmFinanceService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
        // The operation segment is passed through unchecked, and the service decides which values
        // it accepts.
        app.MapPost("/api/crm/finance/{parent:int}/messages/{operation}", (int parent, string operation, CrmMessage input, CrmFinanceService s, CancellationToken ct) => Result(() => s.Message(parent, operation, input, ct)));
    }

    /// <summary>
    /// The method is generic so both ticket payload types share the same size handling and null
    /// check.
    /// </summary>
    private static async Task<T> TicketInput<T>(HttpContext context, CancellationToken ct)
    {
        var size = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The limit is 64 * 1024 * 1024 = 67,108,864 bytes. The feature becomes read-only once the
        // body has started to be read, and in that case the limit is left as it is rather than
        // throwing.
        if (size is not null && !size.IsReadOnly) size.MaxRequestBodySize = 64L * 1024 * 1024;
        // A body of JSON null deserializes to null and becomes an ArgumentException, which Result
        // reports as 400.
        return await context.Request.ReadFromJsonAsync<T>(ct) ?? throw new ArgumentException("Destek isteği eksik.");
    }

    private static async Task<IResult> Result(Func<Task<object?>> work)
    {
        // Catches are tested from top to bottom. The 502 and 504 messages warn that the central
        // operation may already have run. SQL errors 207 and 208 (invalid column or object name)
        // are reported as a pending database update, and other SQL errors include their number in
        // the text. Any exception not listed here propagates out of the endpoint.
        try { return Results.Ok(await work()); }
        catch (System.Text.Json.JsonException) { return Results.Problem("CRM isteği okunamadı.", statusCode: 400); }
        catch (InvalidDataException) { return Results.Problem("Merkez servis yanıtı okunamadı. İşlem yaptıysanız yeniden göndermeden önce listeyi yenileyin.", statusCode: 502); }
        catch (HttpRequestException) { return Results.Problem("Merkez servisine erişilemedi. İşlem yaptıysanız yeniden göndermeden önce listeyi yenileyin.", statusCode: 502); }
        catch (TaskCanceledException) { return Results.Problem("Merkez servisinden sonuç alınamadı. Yeniden göndermeden önce listeyi yenileyin.", statusCode: 504); }
        catch (CardRuleException e) { return Results.Problem(e.Message, statusCode: e.Status); }
        catch (ArgumentException e) { return Results.Problem(e.Message, statusCode: 400); }
        catch (ErpAccessDeniedException) { return Results.Problem("CRM kaydı veya işlem yetkisi bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : $"CRM yerel işlemi tamamlanamadı (SQL {e.Number}). Merkez işlemi başlattıysanız yeniden göndermeden önce listeyi yenileyin.", statusCode: 503); }
    }
}
