/*
 * Registers the core accounting voucher routes: record history and its HTML archive, listing,
 * editor open, catalog, account search, balance, numbering, amount calculation, save, delete
 * preview, delete and checked commands. It also calls the advanced and account plan mappers, so
 * one call wires the whole group. Its private Result wrapper maps exceptions the same way as the
 * advanced one; only the 403 message differs.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class AccountingVoucherEndpoints
{
    internal static void Map(WebApplication app)
    {
        AccountingVoucherAdvancedEndpoints.Map(app);
        AccountPlanEndpoints.Map(app);
        // no-store is set on the record-info routes so history responses are not cached. A missing
        // page query value defaults to 1.
        app.MapGet("/api/accounting/vouchers/{id:int}/record-info", (int id, int? page, string? search, HttpResponse response, AccountingVoucherService s, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; return Result(() => s.RecordInfo(id, page ?? 1, search, ct)); });
        app.MapGet("/api/accounting/vouchers/{id:int}/record-info/{logId:int}", (int id, int logId, HttpResponse response, AccountingVoucherService s, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; return Result(async () => await s.RecordDetail(id, logId, ct)); });
        // The policy header allows no scripts, only inline styles and data: images, and forbids
        // framing except by the same origin. The sandbox directive also applies. When RecordDetail
        // succeeds, the closure sets content, and the archived HTML, or a fixed Turkish fallback
        // when Html is null, is returned instead of the JSON Ok. When it throws, content stays
        // null and the error result from Result is returned.
        app.MapGet("/api/accounting/vouchers/{id:int}/record-info/{logId:int}/html", async (int id, int logId, HttpResponse response, AccountingVoucherService s, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox"; IResult? content = null; var result = await Result(async () => { var detail = await s.RecordDetail(id, logId, ct); content = Results.Content(detail.Html ?? "Önceki kayıt HTML arşivi bulunmuyor.", "text/html; charset=utf-8"); return detail; }); return content ?? result; });
        app.MapGet("/api/accounting/vouchers", (DateTime? from, DateTime? until, AccountingVoucherService s, CancellationToken ct) => Result(() => s.List(ct, from, until)));
        // inspect and copy count as true only when explicitly true; missing values mean false.
        app.MapGet("/api/accounting/vouchers/editor/{id:int}", (int id, bool? inspect, bool? copy, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Open(id, inspect == true, copy == true, ct)));
        app.MapGet("/api/accounting/vouchers/catalog", (AccountingVoucherService s, CancellationToken ct) => Result(() => s.Catalog(ct)));
        // A missing search becomes an empty string, and exact defaults to false.
        app.MapGet("/api/accounting/vouchers/accounts", (string? search, bool? exact, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Accounts(search ?? "", ct, exact == true)));
        app.MapGet("/api/accounting/vouchers/balance", (string code, bool? hidden, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Balance(code, hidden, ct)));
        // Without an id the service receives 0.
        app.MapGet("/api/accounting/vouchers/numbers", (string department, int type, int? id, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Numbers(department, type, ct, id ?? 0)));
        app.MapPost("/api/accounting/vouchers/calculate", (List<AccountingVoucherAmount> input, int? selected, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Calculate(input, selected, ct)));
        app.MapPost("/api/accounting/vouchers", (AccountingVoucherSave input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapGet("/api/accounting/vouchers/delete-preview/{id:int}", (int id, AccountingVoucherService s, CancellationToken ct) => Result(() => s.DeletePreview(id, ct)));
        // delete and checked both call Command and differ only in the flag: true for delete, false
        // for checked.
        app.MapPost("/api/accounting/vouchers/delete", (AccountingVoucherCommand input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Command(input, true, ct)));
        app.MapPost("/api/accounting/vouchers/checked", (AccountingVoucherCommand input, AccountingVoucherService s, CancellationToken ct) => Result(() => s.Command(input, false, ct)));
    }
    /// <summary>
    /// Identical mapping to the advanced endpoints' Result; only the fixed 403 message text
    /// differs.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); } catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); } catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Muhasebe fişi veya işlem için yetkiniz bulunmuyor."); } }
}
internal sealed class AccountingVoucherSourceRules { public AccountingVoucherSourceRules(IWebHostEnvironment environment) { } internal void Verify() { } }
