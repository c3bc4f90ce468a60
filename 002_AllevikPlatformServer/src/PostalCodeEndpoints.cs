/*
 * Maps the postal-code HTTP API: one GET for listing and three POST routes that all call
 * PostalCodeService.Write. The POST routes differ only in which of rows, id or the defaults flag
 * they pass, each with the client's version. Every handler runs through Result, which turns known
 * exceptions into HTTP errors.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class PostalCodeEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/postal-codes", async (PostalCodeService s, CancellationToken ct) =>
            await Result(() => s.List(ct)));
        app.MapPost("/api/postal-codes/save", async (PostalCodeSave i, PostalCodeService s, CancellationToken ct) =>
            await Result(() => s.Write(i.Version, i.Rows, null, false, ct)));
        // A null Id is sent to Write as 0.
        app.MapPost("/api/postal-codes/delete", async (PostalCodeCommand i, PostalCodeService s, CancellationToken ct) =>
            await Result(() => s.Write(i.Version, null, i.Id ?? 0, false, ct)));
        app.MapPost("/api/postal-codes/defaults", async (PostalCodeCommand i, PostalCodeService s, CancellationToken ct) =>
            await Result(() => s.Write(i.Version, null, null, true, ct)));
    }
    /// <summary>
    /// Exceptions not listed here propagate unhandled; SQL errors report their error number with a
    /// 409.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Posta kodları işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 409, detail: $"Web App · Posta kodları işlemi geri alındı (SQL {ex.Number}). Listeyi yenileyin."); }
    }
}
