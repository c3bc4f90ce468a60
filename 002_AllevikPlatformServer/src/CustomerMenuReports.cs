/*
 * Exposes customer menu report queries and pivot layout management as HTTP endpoints that delegate
 * to CustomerMenuReportService. Every handler passes its service call as a deferred delegate to
 * Result, which serializes the returned object as JSON using the ErpDecimalJson.Api options and
 * turns known exceptions into problem responses.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class CustomerMenuReportEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Mode has no route placeholder here, so it binds from the query string, as does the
        // optional search.
        app.MapGet("/api/customer-menu-reports/options", (string mode, CustomerMenuReportService s, CancellationToken ct) => Result(() => s.Options(mode, ct)));
        app.MapGet("/api/customer-menu-reports/customers", (string mode, string? search, CustomerMenuReportService s, CancellationToken ct) => Result(() => s.Customers(mode, search, ct)));
        app.MapPost("/api/customer-menu-reports/read", (CustomerMenuReportFilter f, CustomerMenuReportService s, CancellationToken ct) => Result(() => s.Read(f, ct)));
        // The int constraint keeps non-numeric view segments from matching these layout routes.
        app.MapGet("/api/customer-menu-reports/{mode}/layouts/{view:int}", (string mode, int view, CustomerMenuReportService s, CancellationToken ct) => Result(() => s.Layouts(mode, view, ct)));
        app.MapPost("/api/customer-menu-reports/{mode}/layouts/{view:int}", (string mode, int view, PivotLayoutSave f, CustomerMenuReportService s, CancellationToken ct) => Result(() => s.SaveLayout(mode, view, f, ct)));
        app.MapPost("/api/customer-menu-reports/{mode}/layouts/{view:int}/delete", (string mode, int view, PivotLayoutDelete f, CustomerMenuReportService s, CancellationToken ct) => Result(() => s.DeleteLayout(mode, view, f, ct)));
        app.MapPost("/api/customer-menu-reports/{mode}/layouts/{view:int}/import", (string mode, int view, PivotXmlImport f, CustomerMenuReportService s, CancellationToken ct) => Result(() => s.ImportLayout(mode, view, f, ct)));
    }

    /// <summary>
    /// Taking a delegate puts every exception from the service call inside the try, including ones
    /// thrown before its first await.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // ArgumentException and its subclasses map to 400, CardRuleException to its own Status,
        // access denial to 403, a missing company to 409 and SQL failures to 503 with the error
        // number; anything else propagates.
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ArgumentException e) { return Results.Problem(title: e.Message, statusCode: 400); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Cari raporuna veya seçilen kapsama erişim yetkiniz yok.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Results.Problem(title: $"Cari raporu okunamadı (SQL {e.Number}). Kısmi rapor üretilmedi.", statusCode: 503); }
    }
}
/// <summary>
/// Pairs a report data snapshot with a pivot payload that is typed only as object.
/// </summary>
internal sealed record CustomerMenuQueryResult(ReportDataSnapshot Snapshot, object Pivot);
