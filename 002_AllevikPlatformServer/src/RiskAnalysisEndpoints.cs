/*
 * Exposes risk analysis operations over HTTP by mapping each route to one RiskAnalysisService call
 * with the request's cancellation token. Every handler goes through Result, which serializes the
 * returned object as JSON using ErpDecimalJson.Api and turns the caught exception types into
 * problem responses.
 */
using Microsoft.AspNetCore.Mvc;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class RiskAnalysisEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/risk-analysis", (RiskAnalysisService s, CancellationToken ct) => Result(() => s.List(ct)));
        // The int route constraint means a non-numeric id does not match this endpoint.
        app.MapGet("/api/risk-analysis/{id:int}", (int id, RiskAnalysisService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapGet("/api/risk-analysis/history/{customer:int}", (int customer, RiskAnalysisService s, CancellationToken ct) => Result(() => s.History(customer, ct)));
        app.MapPost("/api/risk-analysis/analyze", (RiskAnalysisRequest f, RiskAnalysisService s, CancellationToken ct) => Result(() => s.Analyze(f, ct)));
        app.MapPost("/api/risk-analysis/save", (RiskAnalysisSave f, RiskAnalysisService s, CancellationToken ct) => Result(() => s.Save(f, ct)));
        // RecordPrint yields no value, so the lambda returns a fixed success object to fit
        // Func<Task<object>>.
        app.MapPost("/api/risk-analysis/printed", (ReportPrintFilter f, RiskAnalysisService s, CancellationToken ct) => Result(async () => { await s.RecordPrint(f, ct); return new { Success = true }; }));
        app.MapPost("/api/risk-analysis/draft", (RiskAnalysisSave f, RiskAnalysisService s, CancellationToken ct) => Result(() => s.Prepare(f, ct)));
        app.MapPost("/api/risk-analysis/delete", (DeleteRequest f, RiskAnalysisService s, CancellationToken ct) => Result(() => s.Delete(f.Token, ct)));
    }

    /// <summary>
    /// ArgumentException maps to 400, CardRuleException to its own Status, and the three others to
    /// fixed 403, 409 and 503 texts; any other exception propagates uncaught.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ArgumentException ex) { return Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Risk analizine, tutarlara veya analizdeki carilere erişim yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException) { return Results.Problem(statusCode: 503, detail: "Risk analizi işlemi tamamlanamadı. Şirket bağlantısını ve ERP tablo şemasını kontrol edin."); }
    }

    /// <summary>
    /// Body for the delete route, which passes only Token to the service.
    /// </summary>
    internal sealed record DeleteRequest(string Token);
}
