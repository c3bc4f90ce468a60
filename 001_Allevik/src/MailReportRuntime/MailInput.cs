using Allevik.ReportRuntime;
using Newtonsoft.Json;

namespace Allevik.MailReportRuntime;

/// <summary>
/// Request read as JSON from standard input; Format selects what is produced.
/// </summary>
public sealed class MailInput
{
    public string Format;
    public byte[] Layout;
    [JsonProperty("data")] public Snapshot Snapshot;
}
