/*
 * Registers the minimal-API routes for the accounting general trial, reports and their saved and
 * legacy layouts, report workspace runtime sessions, voucher batch and transfer, and journal
 * numbering. Each handler gets AccountingVoucherService, and WebReportDesignerHost where needed,
 * from dependency injection and runs the service call through Result. Result turns the returned
 * object into a 200 response and maps the known exceptions to error responses. The runtime
 * resource route handles its own errors instead, because the host writes that response. Both
 * workspace runtime routes call ReportWorkspaceScope before anything is done with the session.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class AccountingVoucherAdvancedEndpoints
{
    /// <summary>
    /// Called from AccountingVoucherEndpoints.Map, so these routes are registered as part of that
    /// method.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/accounting/general-trial/options", (AccountingVoucherService s, CancellationToken ct) => Result(() => s.GeneralTrialOptions(ct)));
        app.MapPost("/api/accounting/general-trial", (GeneralTrialFilter input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.GeneralTrial(input, ct)));
        app.MapGet("/api/accounting/reports/options", (string? mode, AccountingVoucherService s, CancellationToken ct) => Result(() => s.ReportOptions(mode, ct)));
        app.MapPost("/api/accounting/reports", (AccountingReportFilter input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Report(input, ct)));
        // The layout and legacy routes pass "analytic" when the mode query value is missing, but
        // the options routes above pass mode on unchanged, even when it is null.
        app.MapGet("/api/accounting/reports/layouts", (string? mode, AccountingVoucherService s, CancellationToken ct) => Result(() => s.ReportLayouts(ct, mode ?? "analytic")));
        app.MapPost("/api/accounting/reports/layouts", (string? mode, PivotLayoutSave input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.ReportLayoutSave(input, ct, mode ?? "analytic")));
        app.MapPost("/api/accounting/reports/layouts/delete", (string? mode, PivotLayoutDelete input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.ReportLayoutDelete(input, ct, mode ?? "analytic")));
        app.MapGet("/api/accounting/reports/legacy", (string? mode, AccountingVoucherService s, CancellationToken ct) => Result(() => s.LegacyReportLayouts(ct, mode ?? "analytic")));
        // The legacy save route takes no mode parameter; the designer host is handed to the
        // service along with the input.
        app.MapPost("/api/accounting/reports/legacy/save", (AccountingLegacySave input, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => Result(() => s.SaveLegacyReportLayout(input, host, ct)));
        app.MapPost("/api/accounting/reports/legacy/delete", (string? mode, AccountingLegacyDefault input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.DeleteLegacyReportLayout(input, ct, mode ?? "analytic")));
        app.MapPost("/api/accounting/reports/legacy/default", (string? mode, AccountingLegacyDefault input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.SetLegacyReportDefault(input, ct, mode ?? "analytic")));
        app.MapPost("/api/accounting/reports/workspace", (AccountingWorkspaceOpen input, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => Result(() => s.OpenReportWorkspace(input, host, ct)));
        // ReportWorkspaceScope is awaited first, so a session that is not in scope throws into
        // Result and host.Close is never reached; on success the body is { ok = true }.
        app.MapPost("/api/accounting/reports/runtime/{id:guid}/close", async (Guid id, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => await Result(async () => { await s.ReportWorkspaceScope(id, host, ct); host.Close(id); return new { ok = true }; }));
        // The catch-all {**resource} segment matches nested resource paths under a session, for
        // both GET and POST. Result is not used here because host.Proxy writes to the HttpContext
        // directly, and the handler then returns Results.Empty so no second body is written.
        app.MapMethods("/api/accounting/reports/runtime/{id:guid}/{**resource}", new[] { HttpMethods.Get, HttpMethods.Post }, async (Guid id, string? resource, HttpContext context, AccountingVoucherService s, WebReportDesignerHost host, CancellationToken ct) => {
            try {
                var session = await s.ReportWorkspaceScope(id, host, ct);
                // The prefix passed to the host is built from the same id that was just scoped and
                // ends with a slash, for example "/api/accounting/reports/runtime/{id}/".
                await host.Proxy(session, resource, context, ct, "/api/accounting/reports/runtime/" + id + "/");
                return Results.Empty;
            }
            catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
            catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Muhasebe raporu oturumuna erişilemiyor."); }
        });
        // batch-preview and batch differ only in the flag passed to Batch: false here, true on the
        // next route.
        app.MapPost("/api/accounting/vouchers/batch-preview", (AccountingVoucherBatch input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Batch(input, false, ct)));
        app.MapPost("/api/accounting/vouchers/batch", (AccountingVoucherBatch input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Batch(input, true, ct)));
        // year and currency are optional query values and reach AccountRead as null when absent.
        app.MapGet("/api/accounting/vouchers/account", (string code, int? year, string? currency, AccountingVoucherService s, CancellationToken ct) => Result(() => s.AccountRead(code, year, currency, ct)));
        app.MapGet("/api/accounting/vouchers/targets", (AccountingVoucherService s, CancellationToken ct) => Result(() => s.Targets(ct)));
        // Transfer follows the same pattern as Batch: false for transfer-preview, true for
        // transfer.
        app.MapPost("/api/accounting/vouchers/transfer-preview", (AccountingVoucherTransfer input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Transfer(input, false, ct)));
        app.MapPost("/api/accounting/vouchers/transfer", (AccountingVoucherTransfer input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Transfer(input, true, ct)));
        app.MapPost("/api/accounting/journal-numbering/preview", (JournalNumberingRequest input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.JournalPreview(input, ct)));
        app.MapPost("/api/accounting/journal-numbering", (JournalNumberingSave input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.JournalSave(input, ct)));
    }
    /// <summary>
    /// Awaits the action and wraps its object in Ok. ArgumentException becomes a 400 whose body
    /// carries the message. CardRuleException becomes a problem response using the exception's own
    /// Status and message. ErpAccessDeniedException becomes a 403 with a fixed Turkish message, so
    /// that exception's own text is not sent to the client. Any other exception propagates out of
    /// the handler.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); } catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); } catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Muhasebe işlemi veya hedef şirket için yetkiniz bulunmuyor."); } }
}
