/*
 * Maps the startup endpoint of the document-control screen and turns the service's known failures
 * into problem responses: 403 for denied access, 409 when no company is selected, and 503 for SQL
 * errors.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

internal static class DocumentControlEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/document-control/startup", async (DocumentControlService service, CancellationToken ct) =>
        {
            try { return Results.Ok(await service.Read(ct)); }
            catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Belge kontrolü için erişim yetkiniz yok."); }
            catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
            catch (SqlException e) { WebAppAudit.RecordFailure(e); return Results.Problem(statusCode: 503, detail: e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : "Belge kontrolü tamamlanamadı; yeniden deneyin."); }
        });
    }
}
