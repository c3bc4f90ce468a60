using Allevik.ReportRuntime;

namespace Allevik.MailReportRuntime;

/// <summary>
/// Request read as JSON from standard input; Format selects what is produced.
/// </summary>
public sealed class MailInput
{
    public string Format;
    public byte[] Layout;
    public Snapshot Snapshot;
    // The server sends the snapshot as "data".
    public Snapshot Data { set { Snapshot = value; } }
}
