/*
 * Builds and sends report emails over SMTP and maps the HTTP endpoints for report output.
 * ReportMailTransport builds each MailMessage through CreateMessage, which CreateCopyMessage and
 * CreateAttachmentMessage extend. Deliver sends it with a short-lived SmtpClient, passing through
 * the optional audit wrapper when one is present. Origin supplies the host and branding flag that
 * every template render receives. ReportOutputEndpoints forwards each request to
 * ReportOutputService, and Result turns the service's return value or one of its known exceptions
 * into an HTTP response.
 */
using System.Net.Mail;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// SMTP settings for report mail; ToString returns fixed text, so formatting or logging the object
/// never prints User or Password.
/// </summary>
internal sealed class ReportSmtpSettings
{
    internal required string Host { get; init; }
    internal required int Port { get; init; }
    internal bool Ssl { get; init; }
    internal required string From { get; init; }
    internal string User { get; init; } = "";
    internal string Password { get; init; } = "";
    internal bool DefaultCredentials { get; init; }
    internal string Bcc { get; init; } = "";

    public override string ToString() => "ERP report SMTP settings (credentials hidden)";
}

/// <summary>
/// One attachment for SendAttachments; CreateAttachmentMessage accepts only Format "pdf", "xml" or
/// "xlsx".
/// </summary>
internal sealed record ReportMailAttachment(string Name, byte[] Content, string Format);

/// <summary>
/// SendCopies and SendAttachments have default bodies that throw NotSupportedException, so an
/// implementation that only provides Send rejects those calls.
/// </summary>
internal interface IReportMailTransport
{
    Task Send(ReportSmtpSettings settings, string[] recipients, string subject, string body, byte[] content, string format, CancellationToken ct);
    Task SendCopies(ReportSmtpSettings settings, string[] recipients, string[] cc, string[] bcc, string subject, string body, byte[] content, string format, CancellationToken ct)
        => throw new NotSupportedException();
    Task SendAttachments(ReportSmtpSettings settings, string[] recipients, string subject, string body,
        IReadOnlyList<ReportMailAttachment> attachments, CancellationToken ct)
        => throw new NotSupportedException("E-posta taşıyıcısı çoklu belge ekini desteklemiyor.");
}

/// <summary>
/// All dependencies are optional: without configuration or an HTTP context, Origin falls back to
/// the sender's domain, and without audit, Deliver sends directly.
/// </summary>
internal sealed class ReportMailTransport(
    IConfiguration? configuration = null,
    Microsoft.AspNetCore.Http.IHttpContextAccessor? httpContext = null,
    IMailDeliveryAudit? audit = null) : IReportMailTransport
{
    /// <summary>
    /// The using disposes the message, including its attachment streams, only after Deliver has
    /// finished.
    /// </summary>
    public async Task SendCopies(ReportSmtpSettings settings, string[] recipients, string[] cc, string[] bcc,
        string subject, string body, byte[] content, string format, CancellationToken ct)
    {
        using var message = CreateCopyMessage(settings, recipients, cc, bcc, subject, body, content, format);
        await Deliver(settings, message, ct);
    }

    /// <summary>
    /// Extends CreateMessage with CC and BCC addresses. The caller owns and must dispose the
    /// returned message; if any step fails, the message is disposed here before the exception is
    /// rethrown.
    /// </summary>
    internal MailMessage CreateCopyMessage(ReportSmtpSettings settings, string[] recipients,
        string[] cc, string[] bcc, string subject, string body, byte[] content, string format)
    {
        var message = CreateMessage(settings, recipients, subject, body, content, format);
        try
        {
        // An invalid address makes Add throw, which reaches the catch below.
        foreach (var address in cc) message.CC.Add(address);
        foreach (var address in bcc) message.Bcc.Add(address);
        // For attachment formats, the plain body and the HTML view are rendered again with the
        // final template flag set to true, replacing the ones CreateMessage rendered with false.
        if (format != "html")
        {
            var (brandHost, brandHtml) = Origin(settings.From);
            // Views are disposed before the collection is cleared so their underlying streams are
            // not left open.
            foreach (var view in message.AlternateViews) view.Dispose();
            message.AlternateViews.Clear();
            message.Body = AllevikMailTemplate.Plain(subject, body, brandHost, brandHtml, true);
            message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
                AllevikMailTemplate.Render(subject, body, brandHost, brandHtml, "Rapor." + format, true),
                System.Text.Encoding.UTF8, "text/html"));
        }
        return message;
        }
        catch
        {
            message.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sends a text-only message to a single recipient with no attachment; the configured Bcc list
    /// is still added.
    /// </summary>
    internal async Task SendText(ReportSmtpSettings settings, string recipient, string subject, string body, CancellationToken ct)
    {
        var (brandHost, brandHtml) = Origin(settings.From);
        using var message = new MailMessage
        {
            From = new MailAddress(settings.From),
            Subject = subject,
            SubjectEncoding = System.Text.Encoding.UTF8,
            BodyEncoding = System.Text.Encoding.UTF8,
            Body = AllevikMailTemplate.Plain(subject, body, brandHost, brandHtml, false)
        };
        message.To.Add(recipient);
        // Parse throws ArgumentException on a malformed Bcc setting, so a bad setting stops every
        // send that reaches this point.
        if (!string.IsNullOrWhiteSpace(settings.Bcc))
            foreach (var address in Parse(settings.Bcc)) message.Bcc.Add(address);
        message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
            AllevikMailTemplate.Render(subject, body, brandHost, brandHtml, null, false),
            System.Text.Encoding.UTF8, "text/html"));
        await Deliver(settings, message, ct);
    }

    public async Task Send(ReportSmtpSettings settings, string[] recipients, string subject, string body, byte[] content, string format, CancellationToken ct)
    {
        using var message = CreateMessage(settings, recipients, subject, body, content, format);
        await Deliver(settings, message, ct);
    }

    public async Task SendAttachments(ReportSmtpSettings settings, string[] recipients, string subject, string body,
        IReadOnlyList<ReportMailAttachment> attachments, CancellationToken ct)
    {
        using var message = CreateAttachmentMessage(settings, recipients, subject, body, attachments);
        await Deliver(settings, message, ct);
    }

    /// <summary>
    /// Checks every attachment before any message exists, so invalid input creates nothing to
    /// dispose.
    /// </summary>
    internal MailMessage CreateAttachmentMessage(ReportSmtpSettings settings, string[] recipients,
        string subject, string body, IReadOnlyList<ReportMailAttachment> attachments)
    {
        // Rules: 1 to 20 attachments, at most 100,000,000 bytes in total, and each name non-blank,
        // at most 250 characters, with no line breaks or slashes. For example, 21 attachments or
        // one "report.csv" with Format "csv" both throw.
        if (attachments.Count is < 1 or > 20
            || attachments.Sum(a => a.Content.Length) > 100_000_000L
            || attachments.Any(a => !(a.Format is "pdf" or "xml" or "xlsx")
                || string.IsNullOrWhiteSpace(a.Name) || a.Name.Length > 250 || a.Name.Any(c => c is '\n' or '\r' or '/' or '\\')))
            throw new ArgumentException("E-posta ekleri geçersiz.");
        // Passing empty content as "pdf" satisfies CreateMessage's format check. The empty
        // Rapor.pdf attachment that CreateMessage then adds is disposed and removed here.
        var message = CreateMessage(settings, recipients, subject, body, [], "pdf");
        foreach (var existing in message.Attachments) existing.Dispose();
        message.Attachments.Clear();
        try
        {
            // Each attachment gets its own MemoryStream. Validation allows only three formats, so
            // the default branch always means xlsx.
            foreach (var attachment in attachments)
                message.Attachments.Add(new Attachment(new MemoryStream(attachment.Content), attachment.Name,
                    attachment.Format switch { "pdf" => "application/pdf", "xml" => "application/xml",
                        _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" }));
            return message;
        }
        catch
        {
            message.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A new SmtpClient is created for each delivery and disposed in finally, even if sending
    /// fails.
    /// </summary>
    private async Task Deliver(ReportSmtpSettings settings, MailMessage message, CancellationToken ct)
    {
        var client = new SmtpClient(settings.Host, settings.Port) { EnableSsl = settings.Ssl, UseDefaultCredentials = settings.DefaultCredentials };
        try
        {
            // Explicit credentials are set only when default credentials are off; an empty User
            // and Password are passed as they are.
            if (!settings.DefaultCredentials) client.Credentials = new System.Net.NetworkCredential(settings.User, settings.Password);
            // The linked token cancels either when the caller cancels or after 90 seconds. The
            // audit wrapper gets the caller's token, while the send delegate uses the timed token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(90));
            if (audit == null) await client.SendMailAsync(message, timeout.Token);
            else await audit.Deliver(message, () => client.SendMailAsync(message, timeout.Token), ct);
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Shared base for every attachment-style message: sender, recipients, configured Bcc, plain
    /// body, HTML view and, for non-html formats, the report attachment. The caller owns the
    /// returned message.
    /// </summary>
    internal MailMessage CreateMessage(ReportSmtpSettings settings, string[] recipients, string subject, string body, byte[] content, string format)
    {
        // Only pdf, html, xlsx and xls pass here; xml is accepted only on the
        // CreateAttachmentMessage path.
        if (format is not ("pdf" or "html" or "xlsx" or "xls")) throw new ArgumentException("E-posta ek türü geçersiz.");
        var (brandHost, brandHtml) = Origin(settings.From);
        var message = new MailMessage
        {
            From = new MailAddress(settings.From),
            Subject = subject,
            SubjectEncoding = System.Text.Encoding.UTF8,
            BodyEncoding = System.Text.Encoding.UTF8
        };
        // Each recipient string goes through MailAddressCollection parsing, which throws
        // FormatException on an invalid address.
        foreach (var recipient in recipients) message.To.Add(recipient);
        if (!string.IsNullOrWhiteSpace(settings.Bcc))
            foreach (var address in Parse(settings.Bcc)) message.Bcc.Add(address);
        // For "html", the content bytes are decoded as UTF-8 and become the mail body, and the
        // body argument is ignored. For the other formats, body is used and the bytes are attached
        // instead.
        var isHtml = format == "html";
        var content2 = isHtml ? System.Text.Encoding.UTF8.GetString(content) : body;
        message.Body = AllevikMailTemplate.Plain(subject, content2, brandHost, brandHtml, isHtml);
        message.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(
            AllevikMailTemplate.Render(subject, content2, brandHost, brandHtml, isHtml ? null : "Rapor." + format, isHtml),
            System.Text.Encoding.UTF8, "text/html"));
        // The attachment is always named "Rapor." plus the format. For example, format "xls"
        // produces Rapor.xls with content type application/vnd.ms-excel.
        if (format != "html")
            message.Attachments.Add(new Attachment(new MemoryStream(content), "Rapor." + format,
                format == "pdf" ? "application/pdf" : format == "xlsx"
                    ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "application/vnd.ms-excel"));
        return message;
    }

    // Mesajın kökeni: Platform:PublicUrl ayarı varsa onun host'u, yoksa isteğin host'u,
    // o da yoksa gönderen adresinin alan adı (markasız) kullanılır.
    internal (string? ForwardedHost, bool BrandHtml) Origin(string sender)
    {
        // The configured URL is checked on every call. A URL that is relative, not http or https,
        // or contains user info throws, rather than being skipped.
        var configured = configuration?["Platform:PublicUrl"];
        if (!string.IsNullOrWhiteSpace(configured))
        {
            if (!Uri.TryCreate(configured, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")
                || !string.IsNullOrEmpty(uri.UserInfo))
                throw new ArgumentException("Platform:PublicUrl geçerli bir HTTP/HTTPS adresi olmalıdır.");
            // IdnHost gives the ASCII form of an internationalized host name.
            return (uri.IdnHost, true);
        }
        var request = httpContext?.HttpContext?.Request;
        var host = request?.Host.Host;
        if (!string.IsNullOrWhiteSpace(host)) return (host, true);
        // The last fallback takes the sender address's domain and sets the branding flag to false;
        // a malformed From address throws FormatException here.
        return (new MailAddress(sender).Host, false);
    }

    internal static string[] Parse(string recipients)
    {
        // The length and line-break checks run before splitting, so oversized or multi-line input
        // is rejected up front.
        if (string.IsNullOrWhiteSpace(recipients) || recipients.Length > 4000
            || recipients.Any(c => c is '\n' or '\r')) throw new ArgumentException("Geçerli e-posta alıcıları girin.");
        try
        {
            var normalized = recipients.Replace(';', ',').Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(a => new MailAddress(a).Address)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // This ArgumentException is not caught by the FormatException handler below, so it
            // reaches the caller unchanged.
            if (normalized.Length is < 1 or > 20) throw new ArgumentException("1–20 e-posta alıcısı girin.");
            return normalized;
        }
        catch (FormatException)
        {
            // Parsing failures are turned into ArgumentException so callers such as Result report
            // them as 400 Bad Request.
            throw new ArgumentException("E-posta adreslerinden biri geçersiz.");
        }
    }
}

internal static class ReportOutputEndpoints
{
    /// <summary>
    /// Registers every report output route under /api/report-output. Each handler gets
    /// ReportOutputService from dependency injection and runs its call through Result.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/report-output/load-layout", async (ReportLayoutFileRequest input, ReportOutputService s, CancellationToken ct) => await Result(() => s.LoadLayout(input, ct)));
        app.MapPost("/api/report-output/advanced-options", async (ReportPrintFilter input, ReportOutputService s, CancellationToken ct) => await Result(() => s.AdvancedOptions(input, ct)));
        app.MapPost("/api/report-output/advanced", async (ReportLayoutAdvancedRequest input, ReportOutputService s, CancellationToken ct) => await Result(() => s.Advanced(input, ct)));
        app.MapGet("/api/report-output/filters", async (int module, int type, ReportOutputService s, CancellationToken ct) => await Result(() => s.FilterOptions(module, type, ct)));
        app.MapPost("/api/report-output/import-layouts", async (ReportPrintFilter input, ReportOutputService s, CancellationToken ct) => await Result(() => s.ImportLayouts(input, ct)));
        app.MapPost("/api/report-output/options", async (ReportPrintFilter input, ReportOutputService s, CancellationToken ct) => await Result(() => s.Options(input, ct)));
        // File-returning handlers produce an IResult, which Result passes through unchanged
        // instead of wrapping in 200 OK.
        app.MapPost("/api/report-output/excel", async (ReportPrintFilter input, ReportOutputService s, CancellationToken ct) => await Result(async () =>
        {
            var bytes = await s.Excel(input, ct);
            return Results.File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "rapor.xlsx");
        }));
        app.MapPost("/api/report-output/excel-batch", async (ReportBatchOutputRequest input, ReportOutputService s, CancellationToken ct) => await Result(async () =>
        {
            var bytes = await s.ExcelBatch(input, ct);
            return Results.File(bytes, "application/zip", "raporlar.zip");
        }));
        app.MapPost("/api/report-output/default", async (ReportPrintFilter input, ReportOutputService s, CancellationToken ct) => await Result(() => s.SetDefault(input, ct)));
        app.MapPost("/api/report-output/rename", async (ReportRenameRequest input, ReportOutputService s, CancellationToken ct) => await Result(() => s.Rename(input, ct)));
        app.MapPost("/api/report-output/pdf", async (ReportOutputRequest input, ReportOutputService s, CancellationToken ct) => await Result(async () =>
        {
            var bytes = await s.Pdf(input, ct);
            return Results.File(bytes, "application/pdf", "rapor.pdf");
        }));
        app.MapPost("/api/report-output/batch-preflight", async (ReportBatchOutputRequest input, ReportOutputService s, CancellationToken ct) => await Result(async () =>
        {
            var preflight = await s.BatchPreflight(input, ct);
            return Results.Ok(preflight);
        }));
        // The designer route also resolves WebReportDesignerHost from dependency injection and
        // passes it to the service.
        app.MapPost("/api/report-output/designer", async (ReportDesignRequest input, ReportOutputService s, WebReportDesignerHost host, CancellationToken ct) =>
            await Result(() => s.Designer(input, host, ct)));
        app.MapPost("/api/report-output/mail", async (ReportMailRequest input, ReportOutputService s, CancellationToken ct) => await Result(() => s.Send(input, ct)));
    }

    /// <summary>
    /// Awaits the action and returns an IResult as it is, or wraps any other value in 200 OK. Each
    /// handled exception is recorded through WebAppAudit and then mapped: ArgumentException and its
    /// subclasses to 400 with the message, CardRuleException to its own status, access denial to
    /// 403, a missing company selection to 409, and SqlException to 503. Any other exception
    /// propagates.
    /// </summary>
    internal static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try
        {
            var value = await action();
            return value as IResult ?? Results.Ok(value);
        }
        catch (ArgumentException ex)
        {
            WebAppAudit.RecordFailure(ex);
            return Results.BadRequest(new { title = ex.Message });
        }
        catch (CardRuleException ex)
        {
            WebAppAudit.RecordFailure(ex);
            return Results.Problem(title: ex.Message, statusCode: ex.Status);
        }
        catch (ErpAccessDeniedException ex)
        {
            WebAppAudit.RecordFailure(ex);
            return Results.Problem(title: "Rapor, kayıt veya şirket için yetkiniz bulunmuyor.", statusCode: 403);
        }
        catch (CompanySelectionRequiredException ex)
        {
            WebAppAudit.RecordFailure(ex);
            return Results.Problem(title: "Önce şirket seçin.", statusCode: 409);
        }
        catch (SqlException ex)
        {
            WebAppAudit.RecordFailure(ex);
            // SQL Server error 208 means an object name could not be resolved, so it is reported
            // as missing report tables; any other error shows only its number.
            return Results.Problem(title: ex.Number == 208
                ? "Rapor kayıt tabloları eksik. 006-WebReportLayout.sql ve 007-WebReportOutput.sql kurulmalıdır."
                : $"Rapor işlemi tamamlanamadı (SQL {ex.Number}).", statusCode: 503);
        }
    }
}
