/*
 * Registers the HTTP routes for electronic dispatch documents. Outgoing drafts can be previewed,
 * reviewed, sent, given a status, marked printed and edited in a designer, and stored dispatches
 * can be listed, parsed, viewed as HTML or downloaded. Each handler passes its call to a service
 * through Result. Result returns an IResult as it is, wraps any other value in 200 OK, and turns
 * known exceptions into 400, 403, 409 or 503 responses. HTML responses carry a restrictive
 * Content-Security-Policy, and most generated files are sent with no-store caching.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class ElectronicDispatchEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The incoming routes use the literal segment "incoming". Endpoint routing ranks a literal
        // segment above the {kind} parameter, so requests under /incoming reach the handlers in
        // MapIncoming rather than the generic ones below.
        MapIncoming(app);
        app.MapGet("/api/electronic-dispatches/send/draft-frame", (HttpResponse response) =>
        {
            // This CSP allows only inline styles, data: images and fonts, and about: frames. It
            // blocks form posts and base-URL changes, and lets only this same origin embed the
            // page.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; font-src data:; frame-src about:; frame-ancestors 'self'; form-action 'none'; base-uri 'none'";
            // Returns a fixed shell page holding one empty iframe. The iframe's sandbox attribute
            // has no allowances, so anything placed inside it gets no script or same-origin
            // rights.
            return Results.Content("""
<!doctype html><html lang="tr"><meta charset="utf-8"><title>UBL Görüntüleyici</title>
<style>html,body,iframe{width:100%;height:100%;margin:0;border:0}iframe{display:block}</style>
<iframe sandbox title="UBL belgesi"></iframe></html>
""", "text/html; charset=utf-8");
        });
        app.MapPost("/api/electronic-dispatches/send/review", (
            DispatchSendInput input,
            OutgoingDispatchService service,
            CancellationToken ct) => Result(() => service.Review(input, ct)));
        app.MapPost("/api/electronic-dispatches/send/deliver", (
            DispatchSendInput input,
            OutgoingDispatchService service,
            CancellationToken ct) => Result(() => service.Send(input, ct)));
        app.MapPost("/api/electronic-dispatches/send/status", (
            DispatchStatusInput input,
            OutgoingDispatchService service,
            CancellationToken ct) => Result(() => service.SetStatus(input, ct)));
        app.MapPost("/api/electronic-dispatches/send/printed", (
            DispatchPrintInput input,
            OutgoingDispatchService service,
            CancellationToken ct) => Result(() => service.Printed(input, ct)));
        // The designer routes also receive a WebReportDesignerHost from dependency injection and
        // hand it to the service along with the input.
        app.MapPost("/api/electronic-dispatches/send/designer", (
            DispatchDesignerInput input,
            OutgoingDispatchService service,
            WebReportDesignerHost host,
            CancellationToken ct) => Result(() => service.Designer(input, host, ct)));
        app.MapPost("/api/electronic-dispatches/send/designer-save", (
            OutgoingDesignerSaveInput input,
            OutgoingDispatchService service,
            WebReportDesignerHost host,
            CancellationToken ct) => Result(() => service.SaveDesigner(input, host, ct)));
        // Produces a draft in one of four formats. "matbu" asks the service for a PDF directly.
        // The other three first build the UBL XML: "xml" returns it as a file, while "view" and
        // "pdf" render it to HTML through DispatchElectronicViewer.
        app.MapPost("/api/electronic-dispatches/send/draft/{format}", (
            string format,
            DispatchSendInput input,
            HttpResponse response,
            OutgoingDispatchService service,
            IConfiguration configuration,
            CancellationToken ct) => Result(async () =>
        {
            // The check is case-sensitive and runs before any service call. A value such as "PDF"
            // throws ArgumentException, which Result turns into a 400 response.
            if (format is not ("xml" or "view" or "pdf" or "matbu"))
                throw new ArgumentException("Taslak çıktı biçimi geçersiz.");
            if (format == "matbu")
            {
                var matbu = await service.Matbu(input, ct);
                return Results.File(matbu, "application/pdf", $"e-irsaliye-matbu-{input.Id}.pdf");
            }
            var bytes = await service.Xml(input, ct);
            response.Headers.CacheControl = "no-store";
            if (format == "xml") return Results.File(bytes, "application/xml", $"e-irsaliye-{input.Id}.xml");
            // If the bytes are not valid XML, this throws XmlException, which Result reports as
            // 409.
            var document = IncomingInvoiceUbl.Load(bytes);
            // Reads cbc:ID from the root element and falls back to an empty string when the root
            // or the element is missing. The stored-file routes pass the file name to Render in
            // this position instead.
            var id = document.Root?.Element(IncomingInvoiceUbl.Cbc + "ID")?.Value ?? "";
            var html = DispatchElectronicViewer.Render(bytes, id);
            if (format == "pdf")
            {
                var pdf = await HtmlPdfRenderer.Render(html, configuration, ct);
                return Results.File(pdf, "application/pdf", $"e-irsaliye-{input.Id}.pdf");
            }
            // The sandbox directive makes the browser treat the HTML as a separate origin with
            // scripts disabled, even when it is opened directly rather than in a frame.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            return Results.Content(html, "text/html; charset=utf-8");
        }));
        // [AsParameters] binds the properties of ElectronicDispatchRequest from the query string.
        // The kind segment is passed to the service as given.
        app.MapGet("/api/electronic-dispatches/{kind}", (string kind,
            [AsParameters] ElectronicDispatchRequest request,
            ElectronicDispatchService service,
            CancellationToken ct) => Result(() => service.Read(kind, request, ct)));
        app.MapGet("/api/electronic-dispatches/{kind}/{id:int}/detail",
            (string kind, int id, ElectronicDispatchService service, CancellationToken ct)
                => Result(async () =>
                {
                    // Always loads the "xml" variant, whatever the caller wants. The parsed object
                    // comes back from Result as 200 OK with a JSON body.
                    var file = await service.File(kind, id, "xml", ct);
                    return IncomingDispatchUbl.Parse(file.Content, file.FileName);
                }));
        app.MapGet("/api/electronic-dispatches/{kind}/{id:int}/view",
            (string kind, int id, HttpResponse response, ElectronicDispatchService service,
                CancellationToken ct) => Result(async () =>
            {
                var file = await service.File(kind, id, "xml", ct);
                response.Headers.CacheControl = "no-store";
                response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
                // The cast sets T to IResult, and Result returns such values unchanged instead of
                // wrapping them in Ok.
                return (IResult)Results.Content(DispatchElectronicViewer.Render(file.Content, file.FileName),
                    "text/html; charset=utf-8");
            }));
        app.MapGet("/api/electronic-dispatches/{kind}/{id:int}/files/{format}",
            (string kind, int id, string format, HttpResponse response,
                ElectronicDispatchService service, CancellationToken ct) => Result(async () =>
            {
                var file = await service.File(kind, id, format, ct);
                response.Headers.CacheControl = "no-store";
                // Any format other than "xml" is labelled application/pdf. The file name reuses
                // the route values, so id 42 with format "pdf" downloads as e-irsaliye-42.pdf.
                return Results.File(file.Content,
                    format == "xml" ? "application/xml" : "application/pdf", $"e-irsaliye-{id}.{format}");
            }));
    }

    internal static void MapIncoming(WebApplication app)
    {
        app.MapGet("/api/electronic-dispatches/incoming", (
            [AsParameters] ElectronicDispatchRequest request,
            ElectronicDispatchService service,
            CancellationToken ct) => Result(() => service.Read("incoming", request, ct)));
        // The optional type query value defaults to 0 when it is absent.
        app.MapGet("/api/electronic-dispatches/incoming/{id:int}/import",
            (int id, int? type, InvoiceEditorService service, CancellationToken ct) =>
                Result(() => service.IncomingDispatchOptions(id, type ?? 0, ct)));
        // The preview is built by InvoiceEditorService rather than rendered from the archived
        // file. It gets the same no-store and sandbox headers as the other HTML views.
        app.MapPost("/api/electronic-dispatches/incoming/{id:int}/preview",
            (int id, HttpResponse response, InvoiceEditorService service, CancellationToken ct) =>
                Result(async () =>
                {
                    var html = await service.PreviewIncomingDispatch(id, ct);
                    response.Headers.CacheControl = "no-store";
                    response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
                    return Results.Content(html, "text/html; charset=utf-8");
                }));
        app.MapPost("/api/electronic-dispatches/incoming/prepare", (
            IncomingDispatchPrepareInput request, InvoiceEditorService service, CancellationToken ct) =>
            Result(() => service.PrepareIncomingDispatch(request, ct)));
        app.MapGet("/api/electronic-dispatches/incoming/{id:int}/detail",
            (int id, ElectronicDispatchService service, CancellationToken ct)
                => Result(async () =>
                {
                    // Same as the generic detail route, with the kind fixed to "incoming".
                    var file = await service.File("incoming", id, "xml", ct);
                    return IncomingDispatchUbl.Parse(file.Content, file.FileName);
                }));
        app.MapGet("/api/electronic-dispatches/incoming/{id:int}/view",
            (int id, HttpResponse response, ElectronicDispatchService service, CancellationToken ct) =>
                Result(async () =>
                {
                    var file = await service.File("incoming", id, "xml", ct);
                    response.Headers.CacheControl = "no-store";
                    response.Headers.ContentSecurityPolicy =
                        "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
                    return (IResult)Results.Content(
                        DispatchElectronicViewer.Render(file.Content, file.FileName),
                        "text/html; charset=utf-8");
                }));
        app.MapGet("/api/electronic-dispatches/incoming/{id:int}/files/{format}",
            (int id, string format, HttpResponse response, ElectronicDispatchService service,
                CancellationToken ct) => Result(async () =>
            {
                // Same as the generic download route with kind "incoming". The format goes to the
                // service as given.
                var file = await service.File("incoming", id, format, ct);
                response.Headers.CacheControl = "no-store";
                return Results.File(file.Content,
                    format == "xml" ? "application/xml" : "application/pdf", $"e-irsaliye-{id}.{format}");
            }));
    }

    /// <summary>
    /// Exceptions not listed here, such as cancellation, are not caught and leave this method.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try
        {
            var value = await action();
            // Handlers that already built a response, such as files or HTML content, pass through.
            // Plain values are serialized as JSON in a 200 response.
            return value is IResult existing ? existing : Results.Ok(value);
        }
        catch (ArgumentException exception)
        {
            // Catches ArgumentException and every subclass of it. The exception message is
            // returned to the client as {"error": ...}.
            return Results.BadRequest(new { error = exception.Message });
        }
        catch (System.Xml.XmlException)
        {
            // The parser's details are not exposed; the client gets a fixed title with status 409.
            return Results.Problem(title: "Arşivdeki e-irsaliye XML dosyası geçersiz.", statusCode: 409);
        }
        catch (CardRuleException exception)
        {
            // CardRuleException chooses its own HTTP status, which is used as it is.
            return Results.Problem(title: exception.Message, statusCode: exception.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(title: "E-irsaliye, şirket veya tutar görüntüleme yetkiniz bulunmuyor.",
                statusCode: 403);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(title: "Önce şirket seçin.", statusCode: 409);
        }
        catch (SqlException exception) when (exception.Number is 207 or 208)
        {
            return Results.Problem(title: "Veritabanı güncelleme çalıştırınız.", statusCode: 409);
        }
        catch (SqlException exception)
        {
            // Every other SQL Server error becomes 503, and its error number is shown in the
            // title.
            return Results.Problem(
                title: $"E-irsaliye sorgusu tamamlanamadı (SQL {exception.Number}).", statusCode: 503);
        }
    }
}
