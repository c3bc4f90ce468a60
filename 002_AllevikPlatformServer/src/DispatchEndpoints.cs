/*
 * Registers the dispatch routes under /api/dispatches. Each handler gets SqlDispatchReader from
 * dependency injection, calls one of its methods and runs that call through Result, which turns
 * the returned value or a thrown exception into an HTTP answer. The two HTML routes set no-store
 * caching and a sandboxing Content-Security-Policy on the response before returning the page as
 * text/html.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The dispatch list's routes: {kind} is "sales" (2-2-2) or "purchases" (3-2-2). Each route hands on
/// to SqlDispatchReader, which checks the kind, the rights and demo mode itself.
/// </summary>
internal static class DispatchEndpoints
{
    internal static void Map(WebApplication app)
    {
        var d = app.MapGroup("/api/dispatches");
        // AsParameters binds the list's query-string arguments into an InvoiceRequest.
        d.MapGet("/{kind}", (string kind, [AsParameters] InvoiceRequest request, SqlDispatchReader r, CancellationToken ct) => Result(() => r.Read(kind, request, ct)));
        d.MapGet("/{kind}/{id:int}/details", (string kind, int id, SqlDispatchReader r, CancellationToken ct) => Result(() => r.Details(kind, id, ct)));
        // This lambda returns an IResult itself, which Result passes through instead of wrapping
        // it in Ok.
        d.MapGet("/{kind}/{id:int}/electronic-view", (string kind, int id, HttpResponse response, SqlDispatchReader r, CancellationToken ct) => Result(async () =>
        {
            var html = await r.ElectronicView(kind, id, ct);
            response.Headers.CacheControl = "no-store";
            // The policy loads nothing by default. It allows inline styles, which the viewer's own
            // style block needs, and data: images, permits framing only from the same origin, and
            // sandboxes the page.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            return Results.Content(html, "text/html; charset=utf-8");
        }));
        // A missing page defaults to 1, and search stays null when it is absent.
        d.MapGet("/{kind}/{id:int}/record-info", (string kind, int id, int? page, string? search, SqlDispatchReader r, CancellationToken ct) => Result(() => r.RecordInfo(kind, id, page ?? 1, search, ct)));
        d.MapGet("/{kind}/{id:int}/record-info/{logId:int}", (string kind, int id, int logId, SqlDispatchReader r, CancellationToken ct) => Result(() => r.RecordDetail(kind, id, logId, ct)));
        d.MapGet("/{kind}/{id:int}/record-info/{logId:int}/html", (string kind, int id, int logId, HttpResponse response, SqlDispatchReader r, CancellationToken ct) => Result(async () =>
        {
            var detail = await r.RecordDetail(kind, id, logId, ct);
            response.Headers.CacheControl = "no-store";
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            // When the log entry has no HTML archive, a fixed notice is served as the page
            // instead.
            return Results.Content(detail.Html ?? "Önceki kayıt HTML arşivi bulunmuyor.", "text/html; charset=utf-8");
        }));
    }

    /// <summary>
    /// The reader's refusals as answers: ArgumentException 400, CardRuleException (no UBL archive) its
    /// own status, an unreadable archive 409, a missing right 403. The view's own IResult is returned as it is.
    /// </summary>
    static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        // Besides the cases listed above, a missing company selection gives 409. SQL errors 207
        // and 208 also give 409, asking for a database update, and any other SqlException gives
        // 503 with its number. The filtered SqlException clause comes before the general one so it
        // can match. An exception of any other type is not caught and propagates.
        try { var value = await action(); return value as IResult ?? Results.Ok(value); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (System.Xml.XmlException) { return Results.Problem(title: "Arşivdeki e-irsaliye XML dosyası geçersiz.", statusCode: 409); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "İrsaliye, şirket veya tutar görüntüleme yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException e) when (e.Number is 207 or 208) { return Results.Problem(title: "Veritabanı güncelleme çalıştırınız.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Results.Problem(title: $"İrsaliye sorgusu tamamlanamadı (SQL {e.Number}).", statusCode: 503); }
    }
}
