/*
 * Maps the consignment HTTP routes onto ConsignmentService and turns each outcome into an HTTP
 * result. Each handler binds route, query or body values, the injected service and the request
 * cancellation token, then hands the service call to Result as a delegate. Result awaits the call
 * inside its try block, so failures become problem responses instead of escaping the handler.
 * Success returns 200 with whatever object the service produced.
 */
namespace Allevik.Platform.Server;
internal static class ConsignmentEndpoints {
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app) {
        // Missing materialId or customerId query values reach the service as 0, while absent from
        // and to dates stay null.
        app.MapGet("/api/consignment/materials/{kind}", (string kind, int? materialId, int? customerId, DateTime? from, DateTime? to, ConsignmentService s, CancellationToken ct) => Result(() => s.Materials(kind, materialId ?? 0, customerId ?? 0, from, to, ct)));
        app.MapGet("/api/consignment/materials/outstanding/{id:int}/invoice", (int id, ConsignmentService s, CancellationToken ct) => Result(() => s.MaterialInvoice(id, ct)));
        app.MapPost("/api/consignment/dispatch/prepare", (int[] ids, ConsignmentService s, CancellationToken ct) => Result(() => s.PrepareDispatch(ids, ct)));
        app.MapGet("/api/consignment/dispatch/serials/{id:int}", (int id, ConsignmentService s, CancellationToken ct) => Result(() => s.DispatchSerials(id, ct)));
        // Both number and year are required query values; a request lacking either fails binding
        // before the service runs.
        app.MapGet("/api/consignment/dispatch/number", (string number, int year, ConsignmentService s, CancellationToken ct) => Result(() => s.DispatchNumber(number, year, ct)));
        app.MapPost("/api/consignment/dispatch", (Allevik.Platform.Application.ConsignmentDispatchInput input, ConsignmentService s, CancellationToken ct) => Result(() => s.SaveDispatch(input, ct)));
        // When the unapproved query flag is omitted it defaults to true.
        app.MapGet("/api/consignment/money", (bool? unapproved, ConsignmentService s, CancellationToken ct) => Result(() => s.Money(unapproved ?? true, ct)));
        app.MapGet("/api/consignment/money/{id:int}", (int id, ConsignmentService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapPost("/api/consignment/money", (Allevik.Platform.Application.ConsignmentMoneySave input, ConsignmentService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/consignment/money/command", (Allevik.Platform.Application.ConsignmentCommand input, ConsignmentService s, CancellationToken ct) => Result(() => s.Command(input, ct)));
    }
    /// <summary>
    /// Receives a factory rather than a started task, so an exception thrown synchronously by the
    /// service call is still caught here. CardRuleException keeps the status carried on the
    /// exception, argument errors map to 400, access denial to 403 and a missing company choice to
    /// 409. A SqlException is recorded through WebAppAudit and becomes 503 with the SQL error
    /// number in the detail. Any other exception is not caught here.
    /// </summary>
    static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> action) {
        try { return Microsoft.AspNetCore.Http.Results.Ok(await action()); }
        catch (Allevik.Platform.Application.CardRuleException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ArgumentException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 400, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 403, detail: "Emanet işlemi veya şirket için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException e) { WebAppAudit.RecordFailure(e); return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 503, detail: "Emanet işlemi tamamlanamadı (SQL " + e.Number + "). Kayıt yapılmadı."); }
    }
}
