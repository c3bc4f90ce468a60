namespace Allevik.Platform.Server;

/// <summary>
/// One open designer: who opened it, what it edits and the directory the designer site reads
/// (scope.json, layout.repx, snapshot.json, report-data.json, filter.json, pending.json) and writes (draft.repx).
/// </summary>
internal sealed record WebReportDesignSession(Guid Id, int UserId, int CompanyId, string Company, string Kind, string Version,
    string Directory, int LayoutId, string? ReportScope, DateTimeOffset ExpiresAt);
