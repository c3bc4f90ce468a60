/*
 * Registers the bank HTTP API on the web application. Each route binds route, query and body
 * values plus an injected BankService, and for some routes cash, cheque or report services, then
 * forwards them to one service call. Every handler runs through Result, which awaits the call,
 * passes an IResult through unchanged and wraps any other value in a 200 response. Result also
 * turns the exception types it knows into 400, 403, 409, 503 or a rule-defined status. Map is the
 * entry point and registers the closing routes through MapPostSave before the rest; the class
 * itself holds no state.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;
internal static class BankEndpoints
{
    /// <summary>
    /// Registering the same method and path twice makes ASP.NET Core routing report an ambiguous
    /// match at request time, so this should run once per application.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        MapPostSave(app);
        // Body-bound routes such as this one deserialize the JSON body into the record, and the
        // framework rejects a malformed body with 400 before Result runs.
        app.MapPost("/api/bank/balance-report", (BankBalanceQuery input, BankService service, CancellationToken ct) => Result(() => service.DatedBalance(input, ct)));
        // A non-integer id segment fails the {id:int} constraint and does not match the route
        // (404), while the plain int type is a required query value, so a call without ?type= is
        // rejected with 400 before reaching the service.
        app.MapGet("/api/bank/live/payment-rate/{id:int}", (int id, int type, BankService service, CancellationToken ct) => Result(() => service.LivePaymentRate(id, type, ct)));
        app.MapGet("/api/bank/live/manual-preview/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.LiveManualPreview(id, ct)));
        app.MapPost("/api/bank/live/manual-match", (BankLiveMatchCommand input, BankService service, CancellationToken ct) => Result(() => service.LiveManualMatch(input, ct)));
        app.MapGet("/api/bank/live/loan-rate/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.LiveLoanRate(id, ct)));
        app.MapGet("/api/bank/mappings", (BankService service, CancellationToken ct) => Result(() => service.MappingList(ct)));
        app.MapGet("/api/bank/mappings/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.MappingOpen(id, ct)));
        app.MapPost("/api/bank/mappings", (BankMappingSave input, BankService service, CancellationToken ct) => Result(() => service.MappingSave(input, ct)));
        app.MapPost("/api/bank/mappings/delete", (BankMappingCommand input, BankService service, CancellationToken ct) => Result(() => service.MappingDelete(input, ct)));
        // parent is optional and a missing value reaches TrackingList as 0, so the service cannot
        // tell an absent parent from an explicit 0.
        app.MapGet("/api/bank/tracking/{kind}", (string kind, int? parent, BankService service, CancellationToken ct)
            => Result(() => service.TrackingList(kind, parent ?? 0, ct)));
        // copy == true turns both a missing and an explicit false query value into false.
        app.MapGet("/api/bank/tracking/{kind}/editor/{id:int}", (string kind, int id, bool? copy, BankService service, CancellationToken ct)
            => Result(() => service.TrackingOpen(kind, id, copy == true, ct)));
        app.MapPost("/api/bank/tracking/{kind}", (string kind, BankTrackingSave input, BankService service, CancellationToken ct)
            => Result(() => service.TrackingSave(kind, input, ct)));
        app.MapGet("/api/bank/tracking/{kind}/{id:int}/delete-preview", (string kind, int id, BankService service, CancellationToken ct)
            => Result(() => service.TrackingDeletePreview(kind, id, ct)));
        app.MapPost("/api/bank/tracking/{kind}/delete", (string kind, BankTrackingCommand input, BankService service, CancellationToken ct)
            => Result(() => service.TrackingDelete(kind, input, ct)));
        app.MapGet("/api/bank/tracking/pos/{id:int}/movements", (int id, BankService service, CancellationToken ct)
            => Result(() => service.TrackingPosMovements(id, ct)));
        // POST /api/bank/tracking/{kind} also fits this path, but routing prefers the literal
        // segment, so loan-schedule reaches CalculateLoanSchedule and never TrackingSave with kind
        // "loan-schedule".
        app.MapPost("/api/bank/tracking/loan-schedule", (LoanScheduleRequest input, BankService service, CancellationToken ct)
            => Result(() => service.CalculateLoanSchedule(input, ct)));
        app.MapGet("/api/bank/live/accounts", (BankService service, CancellationToken ct) => Result(() => service.LiveDirectory(ct)));
        app.MapPost("/api/bank/live/accounts/refresh", (BankLiveDirectoryCommand input, BankService service, CancellationToken ct) => Result(() => service.RefreshLiveDirectory(input, ct)));
        app.MapPost("/api/bank/live/accounts/excel", (BankLiveExcelCommand input, BankService service, CancellationToken ct) => Result(() => service.ImportLiveExcel(input, ct)));
        app.MapPost("/api/bank/live/preview", (BankService service, CancellationToken ct) => Result(() => service.LivePreview(ct)));
        app.MapPost("/api/bank/live/refresh", (BankLiveRefresh input, BankService service, CancellationToken ct) => Result(() => service.RefreshLive(input, ct)));
        app.MapGet("/api/bank/live/movements/{accountId:int}", (int accountId, BankService service, CancellationToken ct) => Result(() => service.LiveMovements(accountId, ct)));
        app.MapPost("/api/bank/live/fetch", (BankLiveImport input, BankService service, CancellationToken ct) => Result(() => service.FetchLiveMovements(input, ct)));
        app.MapGet("/api/bank/live/match-preview/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.LiveMatchPreview(id, ct)));
        app.MapGet("/api/bank/live/prepare/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.PrepareLivePosting(id, ct)));
        // Match and unmatch share LiveMatch and the same command body, differing only in the
        // boolean: false here, true on the unmatch route.
        app.MapPost("/api/bank/live/match", (BankLiveMatchCommand input, BankService service, CancellationToken ct) => Result(() => service.LiveMatch(input, false, ct)));
        app.MapPost("/api/bank/live/unmatch", (BankLiveMatchCommand input, BankService service, CancellationToken ct) => Result(() => service.LiveMatch(input, true, ct)));
        app.MapPost("/api/bank/live/state", (BankLiveStateCommand input, BankService service, CancellationToken ct) => Result(() => service.LiveState(input, ct)));
        // IReportRenderer is resolved per request and handed to the service; the returned PDF
        // content is wrapped by Results.File with a fixed download name, and because that is
        // already an IResult, Result returns it as-is instead of wrapping it in Ok.
        app.MapPost("/api/bank/live/receipts", (BankLiveReceiptRequest input, BankService service, IReportRenderer renderer, CancellationToken ct)
            => Result(async () => Results.File(await service.LiveReceipts(input, renderer, ct), "application/pdf", "banka-hareket-dekontlari.pdf")));
        app.MapGet("/api/bank/live/counter-preview/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.LiveCounterPreview(id, ct)));
        app.MapPost("/api/bank/live/counter-match", (BankLiveCounterCommand input, BankService service, CancellationToken ct) => Result(() => service.LiveCounterMatch(input, ct)));
        app.MapGet("/api/bank/live/split/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.LiveSplitOpen(id, ct)));
        app.MapGet("/api/bank/live/split-customer/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.LiveSplitCustomer(id, ct)));
        // split-preview and split send the same body to LiveSplitPost, differing only in the flag:
        // false here, true on the next route.
        app.MapPost("/api/bank/live/split-preview", (BankLiveSplitRequest input, BankService service, CancellationToken ct) => Result(() => service.LiveSplitPost(input, false, ct)));
        app.MapPost("/api/bank/live/split", (BankLiveSplitRequest input, BankService service, CancellationToken ct) => Result(() => service.LiveSplitPost(input, true, ct)));
        app.MapGet("/api/bank/live/split-details/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.LiveSplitDetails(id, ct)));
        app.MapGet("/api/bank/live/bulk/{accountId:int}", (int accountId, BankService service, CancellationToken ct) => Result(() => service.LiveBulkPreview(accountId, ct)));
        app.MapPost("/api/bank/live/bulk", (BankLiveBulkRequest input, BankService service, CancellationToken ct) => Result(() => service.LiveBulkSave(input, ct)));
        app.MapPost("/api/bank/live/bulk-settings", (BankLiveSettingsSave input, BankService service, CancellationToken ct) => Result(() => service.LiveBulkSettings(input, ct)));
        app.MapPost("/api/bank/live/bulk-rate", (BankLiveBulkRateRequest input, BankService service, CancellationToken ct) => Result(() => service.LiveBulkRate(input, ct)));
        app.MapPost("/api/bank/live/vouchers", (BankLiveVoucherPost input, BankService service, CancellationToken ct)
            => Result(() => service.PostLiveVoucher(input, ct)));
        // A missing search is passed as an empty string so the service never receives null, and
        // CashService is resolved per request and passed as an argument.
        app.MapGet("/api/bank/live/cash-cards", (string? search, BankService service, CashService cash, CancellationToken ct)
            => Result(() => service.LiveCashCards(search ?? "", cash, ct)));
        // PostLiveCash gets both CashService and CashSourceRules, each resolved from DI for this
        // request.
        app.MapPost("/api/bank/live/cash", (BankLiveCashPost input, BankService service, CashService cash, CashSourceRules sources, CancellationToken ct)
            => Result(() => service.PostLiveCash(input, cash, sources, ct)));
        app.MapPost("/api/bank/live/cheque", (BankLiveChequePost input, BankService service, ChequeReceiptService cheques, CancellationToken ct)
            => Result(() => service.PostLiveCheque(input, cheques, ct)));
        app.MapGet("/api/bank/live/cheque-cards/{id:int}", (int id, int type, string? search, BankService service, ChequeReceiptService cheques, CancellationToken ct)
            => Result(() => service.LiveChequeCards(id, type, search ?? "", cheques, ct)));
        app.MapGet("/api/bank/live/pos-candidates/{id:int}", (int id, string? search, BankService service, CancellationToken ct) => Result(() => service.LivePosCandidates(id, search ?? "", ct)));
        app.MapPost("/api/bank/live/pos", (BankLivePosPost input, BankService service, CancellationToken ct) => Result(() => service.PostLivePos(input, ct)));
        app.MapGet("/api/bank/live/related/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.LiveRelated(id, ct)));
        app.MapGet("/api/bank/live/context-source/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.PrepareLiveContext(id, ct)));
        app.MapGet("/api/bank/live/cash-match-preview/{id:int}", (int id, string? search, BankService service, CashService cash, CancellationToken ct)
            => Result(() => service.LiveCashMatchPreview(id, search ?? "", cash, ct)));
        app.MapPost("/api/bank/live/cash-match", (BankLiveCashMatchCommand input, BankService service, CashService cash, CancellationToken ct)
            => Result(() => service.LiveCashMatch(input, cash, ct)));
        app.MapPost("/api/bank/live/invoices", (BankLiveInvoicePost input, BankService service, CancellationToken ct)
            => Result(() => service.PostLiveInvoice(input, ct)));
        app.MapGet("/api/bank/card-codes/{kind}", (string kind, string? search, BankService service, CancellationToken ct) => Result(() => service.CardCodes(kind, search ?? "", ct)));
        app.MapGet("/api/bank/cards/{kind}", (string kind, BankService service, CancellationToken ct) => Result(() => service.Cards(kind, ct)));
        // copy is passed last, after the token, to match OpenCard's parameter order, and a missing
        // copy value means false.
        app.MapGet("/api/bank/cards/{kind}/{id:int}", (string kind, int id, bool? copy, BankService service, CancellationToken ct) => Result(() => service.OpenCard(kind, id, ct, copy == true)));
        app.MapPost("/api/bank/cards/{kind}", (string kind, BankSaveRequest input, BankService service, CancellationToken ct) => Result(() => service.SaveCard(kind, input, ct)));
        app.MapGet("/api/bank/vouchers", (BankService service, CancellationToken ct) => Result(() => service.Vouchers(ct)));
        app.MapPost("/api/bank/voucher-calculation", (BankVoucherCalculation input, BankService service, CancellationToken ct) => Result(() => service.CalculateVoucher(input, ct)));
        // All three query values are required, and date must parse as a DateTime, otherwise the
        // framework answers 400.
        app.MapGet("/api/bank/voucher-rate", (int type, int currency, DateTime date, BankService service, CancellationToken ct)
            => Result(() => service.VoucherRate(type, currency, date, ct)));
        // Without ?type= the voucher editor opens with type 1, and inspect and copy are false when
        // missing.
        app.MapGet("/api/bank/voucher-editor/{id:int}", (int id, int? type, bool? inspect, bool? copy, BankService service, CancellationToken ct)
            => Result(() => service.OpenVoucher(id, type ?? 1, ct, inspect == true, copy == true)));
        app.MapGet("/api/bank/invoice-editor/{id:int}", (int id, int type, bool? inspect, BankService service, CancellationToken ct)
            => Result(() => service.OpenBankInvoice(id, type, inspect == true, ct)));
        app.MapGet("/api/bank/invoice-catalog", (int type, string department, BankService service, CancellationToken ct)
            => Result(() => service.BankInvoiceCatalog(type, department, ct)));
        app.MapGet("/api/bank/invoice-services", (int type, string search, BankService service, CancellationToken ct)
            => Result(() => service.BankInvoiceServices(type, search, ct)));
        // type comes from the query string while the JSON body is the bare array of lines, not a
        // wrapper object.
        app.MapPost("/api/bank/invoice-calculation", (int type, BankServiceInvoiceLine[] lines, BankService service, CancellationToken ct)
            => Result(() => service.CalculateBankInvoice(type, lines, ct)));
        app.MapPost("/api/bank/invoices", (BankServiceInvoiceInput input, BankService service, CancellationToken ct) => Result(() => service.SaveBankInvoice(input, ct)));
        app.MapGet("/api/bank/invoices/{id:int}/delete-preview", (int id, BankService service, CancellationToken ct) => Result(() => service.BankInvoiceDeletePreview(id, ct)));
        app.MapPost("/api/bank/invoices/delete", (BankVoucherCommand input, BankService service, CancellationToken ct)
            => Result(() => service.DeleteBankInvoice(input, ct)));
        app.MapGet("/api/bank/voucher-catalog", (BankService service, CancellationToken ct) => Result(() => service.VoucherCatalog(ct)));
        app.MapGet("/api/bank/voucher-accounting", (string? search, BankService service, CancellationToken ct) => Result(() => service.VoucherAccounting(search, ct)));
        app.MapGet("/api/bank/voucher-pos", (string? search, BankService service, CancellationToken ct) => Result(() => service.VoucherPos(search, ct)));
        app.MapGet("/api/bank/voucher-dbs", (int type, string? search, BankService service, CancellationToken ct)
            => Result(() => service.VoucherDbs(type, search, ct)));
        app.MapGet("/api/bank/voucher-payment-accounts", (int type, string? search, BankService service, CancellationToken ct)
            => Result(() => service.VoucherPaymentAccounts(type, search, ct)));
        app.MapGet("/api/bank/voucher-customers", (string? search, BankService service, CancellationToken ct) => Result(() => service.VoucherCustomers(search, ct)));
        // id defaults to 0 when absent and is passed after the token, in the position
        // VoucherNumbers takes it.
        app.MapGet("/api/bank/voucher-numbers", (int type, string department, int? id, BankService service, CancellationToken ct)
            => Result(() => service.VoucherNumbers(type, department, ct, id ?? 0)));
        app.MapPost("/api/bank/vouchers", (BankVoucherSave input, BankService service, CancellationToken ct) => Result(() => service.SaveVoucher(input, ct)));
        app.MapGet("/api/bank/vouchers/{id:int}/delete-preview", (int id, BankService service, CancellationToken ct) => Result(() => service.VoucherDeletePreview(id, ct)));
        app.MapPost("/api/bank/vouchers/delete", (BankVoucherCommand input, BankService service, CancellationToken ct) => Result(() => service.DeleteVoucher(input, ct)));
        // An absent accountId is sent to Movements as 0.
        app.MapGet("/api/bank/movements", (int? accountId, BankService service, CancellationToken ct) => Result(() => service.Movements(accountId ?? 0, ct)));
        app.MapGet("/api/bank/vouchers/{id:int}", (int id, BankService service, CancellationToken ct) => Result(() => service.Voucher(id, ct)));
    }

    /// <summary>
    /// Gives every handler the same Task&lt;IResult&gt; shape. ArgumentException here also covers
    /// its subclasses, such as ArgumentNullException and ArgumentOutOfRangeException, and
    /// exceptions of types not listed propagate to the host.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // If the service already produced an IResult (the PDF route), it is returned directly; any
        // other value, null included, goes through Results.Ok as a 200 response.
        try { var result = await action(); return result as IResult ?? Results.Ok(result); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (OverflowException) { return Results.BadRequest(new { message = "İşlem tutarı hesaplama sınırını aşıyor." }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Banka veya işlem için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: $"Banka bilgileri işlenemedi (SQL {ex.Number}).", statusCode: 503); }
    }
    /// <summary>
    /// Registers the closing routes for a voucher: the GET passes null for the command, and the
    /// POST passes the posted body.
    /// </summary>
    private static void MapPostSave(WebApplication app)
    {
        app.MapGet("/api/bank/vouchers/{id:int}/closing/{customer:int}", (int id, int customer, BankService service, CancellationToken ct)
            => Result(() => service.VoucherClosing(id, customer, null, ct)));
        // The customer is read from the body's CustomerId, not from the path, so this path carries
        // only the voucher id.
        app.MapPost("/api/bank/vouchers/{id:int}/closing", (int id, SpecialAccountClosingCommand input, BankService service, CancellationToken ct)
            => Result(() => service.VoucherClosing(id, input.CustomerId, input, ct)));
    }
}
