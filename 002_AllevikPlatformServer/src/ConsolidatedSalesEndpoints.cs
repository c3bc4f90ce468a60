/*
 * Routes consolidated-sales requests to ConsolidatedSalesService through Run, which wraps each
 * service call and converts its result or failure into an HTTP response. The report is requested
 * by POST with a ConsolidatedSalesFilter body, while options and exclusions are read by GET and
 * exclusions saved by POST.
 */
namespace Allevik.Platform.Server;
internal static class ConsolidatedSalesEndpoints {
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app) {
        app.MapPost("/api/consolidated-sales/exclusions", (ConsolidatedSalesExclusion f, ConsolidatedSalesService s, CancellationToken ct) => Run(() => s.SaveExclusion(f, ct)));
        app.MapGet("/api/consolidated-sales/options", (ConsolidatedSalesService s, CancellationToken ct) => Run(() => s.Options(ct)));
        app.MapPost("/api/consolidated-sales", (Allevik.Platform.Application.ConsolidatedSalesFilter f, ConsolidatedSalesService s, CancellationToken ct) => Run(() => s.Report(f, ct)));
        // The exclusion rows are wrapped in an object under an exclusions property rather than
        // returned as a bare array.
        app.MapGet("/api/consolidated-sales/exclusions", (ConsolidatedSalesService s, CancellationToken ct) => Run(async () => new { exclusions = await s.Exclusions(ct) }));
    }
    /// <summary>
    /// Every SqlException becomes 503, and its detail text depends on the error number. Number
    /// 50001 gets a duplicate-identity message, 207 or 208 ask for a database update, and anything
    /// else reports that no partial report was produced. Unlike the consignment handler, no failure
    /// is recorded.
    /// </summary>
    static async Task<Microsoft.AspNetCore.Http.IResult> Run(Func<Task<object>> action) {
        try { return Microsoft.AspNetCore.Http.Results.Ok(await action()); }
        catch (ArgumentException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 400, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 403, detail: "Konsolide satış veya seçilen şirket verileri için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Allevik.Platform.Application.CardRuleException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 503, detail: e.Number == 50001 ? "Bu kimlik numarası zaten hariç listesinde." : (e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : "Konsolide satış okunamadı. Kısmi rapor üretilmedi.")); }
    }
}
