using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A customer guide report: the customer's code and name, the report data and whether it is the
/// demo's empty report.
/// </summary>
internal sealed record CustomerGuideReportResult(Dictionary<string, object?> Customer, ReportDataSnapshot Snapshot, bool Demo);
