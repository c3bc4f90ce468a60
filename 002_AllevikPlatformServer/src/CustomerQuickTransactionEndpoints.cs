/*
 * Maps two read-only GET endpoints for a customer's quick transactions. Both delegate to the card
 * service and pass its result through Result, so every error reply uses the same problem format.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerQuickTransactionEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-quick-transactions/customers", async (string? search, CustomerCardService service, CancellationToken ct) => await Result(() => service.QuickTransactionCustomers(search, ct)));
        app.MapGet("/api/customer-quick-transactions", async (int id, CustomerCardService service, CancellationToken ct) => await Result(() => service.QuickTransactions(id, ct)));
    }

    /// <summary>
    /// Success returns 200 with the object. Rule errors keep their own status, access denial gives
    /// 403, a missing company selection gives 409 and SQL failures give 503. Other exceptions are
    /// not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException ex) { return Results.Problem(ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Cari yeni işlem yetkiniz bulunmuyor veya kayıt erişim kapsamınız dışında.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException) { return Results.Problem(detail: "Cari işlem merkezi okunamadı. Yeniden deneyin.", statusCode: 503); }
    }
}
