/*
 * Exposes the mobile field-sales API as minimal-API routes under /api/mobile, each forwarding its
 * bound route, query, body and injected services to one MobileFieldService method. Every handler's
 * work is wrapped by Result, which turns the returned object into an HTTP response and maps known
 * exception types to status codes. Routes cover listings and lookups, order approvals,
 * collections, bans, route changes, and report and query definitions. Paired routes often share
 * one service method and differ only by a boolean flag, such as cancel versus restore or save
 * versus delete.
 */
using Allevik.Platform.Application;
using Microsoft.AspNetCore.Mvc;

namespace Allevik.Platform.Server;

internal static class MobileFieldEndpoints
{
    /// <summary>
    /// Called once at startup with the built application. Routing prefers literal segments over
    /// parameters, so paths like /api/mobile/approvals or /collections reach their own handlers
    /// rather than the catch-all {kind} route below.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // Generic listing for any kind not matched by a literal route. The salesperson and search
        // query values arrive as null when omitted.
        app.MapGet("/api/mobile/{kind}", (string kind, string? salesperson, string? search, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.List(kind, salesperson, search, ct)));
        // An omitted type query value is sent to the service as 0.
        app.MapGet("/api/mobile/{kind}/lookup", (string kind, string target, int? type, string? search, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Lookup(kind, target, type ?? 0, search, ct)));
        // With no query string, this calls Approvals(true, ct, false), so pending items are listed
        // and nothing is recalculated. The service takes the token before the recalculate flag.
        app.MapGet("/api/mobile/approvals", (bool? pending, bool? recalculate, MobileFieldService s, CancellationToken ct) => Result(() => s.Approvals(pending ?? true, ct, recalculate ?? false)));
        app.MapGet("/api/mobile/approvals/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Approval(id, ct)));
        app.MapPost("/api/mobile/approvals/approve", (MobileApprovalInput input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Approve(input, ct)));
        app.MapGet("/api/mobile/approvals/stock-analysis/options", (MobileFieldService s, CancellationToken ct) =>
            Result(() => s.StockAnalysisOptions(ct)));
        app.MapPost("/api/mobile/approvals/stock-analysis", (MobileStockAnalysis input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.StockAnalysisReport(input, ct)));
        // Takes no body; the service decides what the control run covers.
        app.MapPost("/api/mobile/approvals/control", (MobileFieldService s, CancellationToken ct) =>
            Result(() => s.RunOrderControl(ct)));
        // The GET form rejects without a body by passing null input, while the POST form below
        // forwards a bound OrderActionInput. Both receive OrderEditorService so the service can
        // act on the order.
        app.MapGet("/api/mobile/approvals/{id:int}/reject", (int id, MobileFieldService s, OrderEditorService orders, CancellationToken ct) =>
            Result(() => s.Reject(id, null, orders, ct)));
        app.MapPost("/api/mobile/approvals/{id:int}/reject", (int id, OrderActionInput input, MobileFieldService s, OrderEditorService orders, CancellationToken ct) =>
            Result(() => s.Reject(id, input, orders, ct)));
        app.MapPost("/api/mobile/approvals/{id:int}/discount", (int id, MobileDiscountInput input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Discount(id, input, ct)));
        // AsParameters binds each public property of the filter from the query string individually
        // rather than from a body.
        app.MapGet("/api/mobile/collections", ([AsParameters] MobileCollectionFilter filter, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Collections(filter, ct)));
        app.MapGet("/api/mobile/collections/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Collection(id, ct)));
        // The int constraint on the collections/{id} route means "unassigned" never matches it, so
        // this literal route handles it.
        app.MapGet("/api/mobile/collections/unassigned", (string? search, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.CollectionUnassigned(search, ct)));
        app.MapPost("/api/mobile/collections/assign", (MobileCollectionAssignment input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.CollectionAssign(input, ct)));
        // Cancel and restore share CollectionStatus; the boolean is false to cancel and true to
        // restore.
        app.MapPost("/api/mobile/collections/cancel", (MobileSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.CollectionStatus(input, false, ct)));
        app.MapPost("/api/mobile/collections/restore", (MobileSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.CollectionStatus(input, true, ct)));
        app.MapPost("/api/mobile/collections/transfer", (MobileCollectionTransfer input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Transfer(input, ct)));
        // The action name comes from the path as free text and is interpreted by the service,
        // which can reject an unknown one with an ArgumentException that Result turns into a 400.
        app.MapPost("/api/mobile/collections/actions/{action}", (string action, MobileCollectionBatch input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.CollectionAction(action, input, ct)));
        app.MapGet("/api/mobile/bans/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.OpenBan(id, ct)));
        // Save and delete of a ban share SaveBan, with the second argument true only on the delete
        // route.
        app.MapPost("/api/mobile/bans", (MobileSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveBan(input, false, ct)));
        app.MapPost("/api/mobile/bans/delete", (MobileSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveBan(input, true, ct)));
        // The boolean is true only for removal.
        app.MapPost("/api/mobile/routes/add", (MobileRouteChange input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.ChangeRoute(input, false, ct)));
        app.MapPost("/api/mobile/routes/remove", (MobileRouteChange input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.ChangeRoute(input, true, ct)));
        // The data and output routes share RunReport and its renderer; the flag is true for data
        // and false for output.
        app.MapPost("/api/mobile/reports/data", (MobileReportRun input, MobileFieldService s, IReportRenderer renderer, CancellationToken ct) =>
            Result(() => s.RunReport(input, true, renderer, ct)));
        app.MapPost("/api/mobile/reports/output", (MobileReportRun input, MobileFieldService s, IReportRenderer renderer, CancellationToken ct) =>
            Result(() => s.RunReport(input, false, renderer, ct)));
        app.MapPost("/api/mobile/reports/convert-matbu", (MobileReportRun input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.ConvertReport(input, ct)));
        // Both the renderer and the designer host are injected so the service can prepare a
        // designer session for the posted report.
        app.MapPost("/api/mobile/reports/designer", (MobileReportRun input, MobileFieldService s, IReportRenderer renderer, WebReportDesignerHost host, CancellationToken ct) =>
            Result(() => s.OpenMobileDesigner(input, renderer, host, ct)));
        app.MapPost("/api/mobile/queries/{id:int}/layout", (int id, MobileReportLayoutInput input, MobileFieldService s, IReportRenderer renderer, CancellationToken ct) =>
            Result(() => s.UploadMobileLayout(id, input, renderer, ct)));
        app.MapGet("/api/mobile/reports/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Report(id, ct)));
        app.MapPost("/api/mobile/reports", (MobileReportSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveReport(input, false, ct)));
        app.MapPost("/api/mobile/reports/delete", (MobileReportSave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveReport(input, true, ct)));
        app.MapGet("/api/mobile/queries/{id:int}", (int id, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.Query(id, ct)));
        app.MapPost("/api/mobile/queries", (MobileQuerySave input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.SaveQuery(input, ct)));
        app.MapPost("/api/mobile/queries/{id:int}/copy", (int id, MobileQueryCopy input, MobileFieldService s, CancellationToken ct) =>
            Result(() => s.CopyQuery(id, input, ct)));
    }

    /// <summary>
    /// The action returns a boxed object. If that object is already an IResult, such as a file or
    /// redirect, it is returned unchanged; otherwise it is serialized inside a 200 OK.
    /// ArgumentException, including its subclasses, becomes a 400 whose body carries the message.
    /// CardRuleException supplies its own status code, access and company-selection failures become
    /// 403 and 409 with fixed text, and SqlException becomes a 503 that reports only the SQL error
    /// number. Exceptions of any other type are not caught here and leave through the framework's
    /// normal pipeline.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { var value = await action(); return value as IResult ?? Results.Ok(value); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Mobil işlem için gerekli yetki veya kayıt erişimi bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: $"Mobil ERP işlemi tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı."); }
    }
}
