namespace Allevik.Platform.Server;

/// <summary>
/// Approval of a mobile order (WarningId 0) or of one of its warnings, against the version the
/// approval screen showed; UpdateDate re-dates the order and its lines to the approval time.
/// </summary>
internal sealed record MobileApprovalInput(int Id, string Scope, string Version, int WarningId = 0, bool UpdateDate = false);
