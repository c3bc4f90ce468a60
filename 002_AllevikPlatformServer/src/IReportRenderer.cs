using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Turns a report layout and its data snapshot into an output file through the external report
/// runtimes (see ReportRenderer).
/// </summary>
internal interface IReportRenderer
{
    Task<byte[]> Render(byte[] layout, ReportDataSnapshot data, string format, int copies, CancellationToken ct);
    Task<byte[]> MailSnap(byte[] layout, ReportDataSnapshot data, string format, CancellationToken ct);
    Task<byte[]> NormalizeLayout(byte[] layout, CancellationToken ct);
    Task<byte[]> PrepareWorkbook(byte[] workbook, CancellationToken ct);
    Task<byte[]> Template(string reportClass, CancellationToken ct);
}
