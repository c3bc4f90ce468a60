using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// Request bodies of the report-output routes; each carries the print filter it acts on.
internal sealed record ReportOutputRequest(ReportPrintFilter Filter, string Action);
internal sealed record ReportBatchOutputRequest(ReportPrintFilter Filter, int[]? DocumentIds);
internal sealed record ReportRenameRequest(ReportPrintFilter Filter, string Name, string? CurrentName = null);
internal sealed record ReportDesignRequest(ReportPrintFilter Filter, string? Name = null, bool New = false);
internal sealed record ReportLayoutFileRequest(ReportPrintFilter Filter, string? Name, string? Xml);
internal sealed record ReportLayoutAdvancedRequest(ReportPrintFilter Filter, string Action, int CompanyId = 0, bool Confirmed = false);
/// The version the client last read, with the new name and copies of a layout.
internal sealed record ReportLayoutChange(string Version, string Name, int Copies);
