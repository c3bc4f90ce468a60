using Allevik.Platform.Application;
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

/// <summary>
/// Maps the production screens' outcomes to HTTP answers: rule errors keep their own status and
/// message, denied access is 403, no chosen company 409, bad input 400 and a database failure 503. A result that is
/// already an HTTP result (a file) is sent as it is.
/// </summary>
internal static class ProductionResults
{
    internal static async Task<IResult> Run<T>(Func<Task<T>> action)
    {
        try { var result = await action(); return result as IResult ?? Results.Ok(result); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Bu işlem için yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Önce şirket seçin."); }
        catch (ArgumentException e) { return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: e.Message); }
        catch (Microsoft.Data.SqlClient.SqlException) { return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: "ERP veritabanına şu anda ulaşılamıyor."); }
    }
}
