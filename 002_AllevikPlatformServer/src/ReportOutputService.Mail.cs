using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A report to mail: the print filter with its layout, the recipients (comma or semicolon
/// separated, 1–20), optional copies, subject and text, and the attachment format (pdf, xlsx, xls,
/// or html as the mail body).
/// </summary>
internal sealed record ReportMailRequest(ReportPrintFilter Filter, string Recipients, string? Subject = null, string? Body = null,
    string Format = "pdf", string? Cc = null, string? Bcc = null);

internal sealed partial class ReportOutputService
{
    /// <summary>
    /// Renders the report as the print would and sends it through the company's ERP mail settings.
    /// The mail log and the output audit are written only after the mail has gone.
    /// </summary>
    internal async Task<object> Send(ReportMailRequest input, CancellationToken ct)
    {
        if (input.Format is not ("pdf" or "xlsx" or "xls" or "html")) throw new ArgumentException("E-posta biçimi geçersiz.");
        if (input.Subject?.Length > 200 || input.Body?.Length > 4000) throw new ArgumentException("E-posta konusu veya metni çok uzun.");
        var recipients = ReportMailTransport.Parse(input.Recipients);
        string[] cc = string.IsNullOrWhiteSpace(input.Cc) ? [] : ReportMailTransport.Parse(input.Cc), bcc = string.IsNullOrWhiteSpace(input.Bcc) ? [] : ReportMailTransport.Parse(input.Bcc);
        await Demand(input.Filter, ct);
        if (!(await output.Availability(ct)).Mail) throw new CardRuleException("E-posta kayıt tablosu için 007-WebReportOutput.sql kurulmalıdır.", 409);
        var layout = await Layout(input.Filter, ct);
        var data = await snapshots.Read(input.Filter, ct);
        var bytes = await renderer.Render(layout, input.Format is "xlsx" or "xls" ? ExcelSnapshot(data, input.Filter) : data, input.Format, 1, ct);
        var subject = string.IsNullOrWhiteSpace(input.Subject) ? ReportDataCatalog.Mode(input.Filter.Module, input.Filter.Type).Title : input.Subject.Trim();
        var smtp = await Smtp(ct);
        if (cc.Length > 0 || bcc.Length > 0) await mail.SendCopies(smtp, recipients, cc, bcc, subject, input.Body ?? "", bytes, input.Format, ct);
        else await mail.Send(smtp, recipients, subject, input.Body ?? "", bytes, input.Format, ct);
        var all = string.Join(",", recipients.Concat(cc).Concat(bcc));
        await output.Mailed(input.Filter, all, subject, ct);
        await output.Audit(input.Filter, "MailSent", all, ct);
        return new { sent = recipients.Length + cc.Length + bcc.Length };
    }
}
