/*
 * Maps the customer-card menu routes to CustomerCardService and sends each through Run, which
 * serialises results with the shared decimal JSON options and turns known exceptions into status
 * codes.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class CustomerMenuEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-cards/menu/{customer:int}/{mode}", async (
            int customer, string mode, HttpResponse response,
            CustomerCardService service, CancellationToken ct) =>
        {
            // Menu reads are marked no-store so clients and proxies do not reuse a stale response.
            response.Headers.CacheControl = "no-store";
            return await Run(() => service.MenuRead(customer, mode, ct));
        });

        app.MapPost("/api/customer-cards/menu/write", (
            CustomerMenuWrite input, CustomerCardService service, CancellationToken ct) =>
            Run(() => service.MenuWrite(input, ct)));

        // The payment route also receives CashService, which is passed through to MenuPay.
        app.MapPost("/api/customer-cards/menu/pay", (
            CustomerInstallmentPayment input, CustomerCardService service,
            CashService cash, CancellationToken ct) =>
            Run(() => service.MenuPay(input, cash, ct)));

        app.MapPost("/api/customer-cards/menu/b2b",
            (CustomerB2bCreate input, CustomerCardService service,
             LegacyPasswordVerifier passwords, CancellationToken ct) =>
                Run(() => service.MenuB2bCreate(input, passwords, ct)));
    }

    /// <summary>
    /// Catch clauses are tested in order, so the cash-limit case is checked before the general
    /// card-rule case and returns its warnings as JSON with 409.
    /// </summary>
    static async Task<IResult> Run(Func<Task<object>> action)
    {
        try {
            return Microsoft.AspNetCore.Http.Results.Json(
                await action(), ErpDecimalJson.Api);
        } catch (CashLimitConfirmationException exception) {
            return Microsoft.AspNetCore.Http.Results.Json(new {
                message = exception.Message,
                warnings = exception.Warnings
            }, ErpDecimalJson.Api, statusCode: 409);
        } catch (CardRuleException exception) {
            return Microsoft.AspNetCore.Http.Results.Problem(
                statusCode: exception.Status, detail: exception.Message);
        } catch (ArgumentException exception) {
            // Argument and overflow errors both map to 400, the latter with a fixed message
            // instead of the exception text.
            return Microsoft.AspNetCore.Http.Results.BadRequest(new { message = exception.Message });
        } catch (OverflowException) {
            return Microsoft.AspNetCore.Http.Results.BadRequest(new { message = "Hesaplanan değer sayısal sınırı aşıyor." });
        } catch (ErpAccessDeniedException) {
            return Microsoft.AspNetCore.Http.Results.Problem(
                statusCode: 403,
                detail: "Cari veya seçili işlem için yetkiniz yok.");
        } catch (CompanySelectionRequiredException) {
            return Microsoft.AspNetCore.Http.Results.Problem(
                statusCode: 409, detail: "Önce şirket seçin.");
        } catch (SqlException exception) when (exception.Number is 207 or 208) {
            return Microsoft.AspNetCore.Http.Results.Problem(
                statusCode: 503,
                detail: "Veritabanı güncelleme çalıştırınız.");
        } catch (SqlException) {
            return Microsoft.AspNetCore.Http.Results.Problem(
                statusCode: 503,
                detail: "Cari işlemi uygulanamadı. Değişiklikler geri alındı.");
        }
    }
}
