namespace Allevik.Platform.Server;

/// <summary>
/// Approval of a mobile order (WarningId 0) or of one of its warnings, against the version the
/// approval screen showed; UpdateDate re-dates the order and its lines to the approval time.
/// </summary>
internal sealed record MobileApprovalInput(int Id, string Scope, string Version, int WarningId = 0, bool UpdateDate = false);

/// <summary>
/// A discount preview on one line of a mobile order: the line id, the line total wanted (with VAT
/// when VatIncluded) and which of the six discount slots (1-6) takes the difference.
/// </summary>
internal sealed record MobileDiscountInput(int Line, decimal Target, bool VatIncluded, int Slot);
