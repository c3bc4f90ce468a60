namespace Allevik.Platform.Server;

/// <summary>
/// The trial balance (mizan): a date range, the account level to total at (1 = the first code
/// segment, 0 = every account as it stands) and whether hidden lines count.
/// </summary>
internal sealed record GeneralTrialFilter(DateTime From, DateTime To, int Level = 0, bool Hidden = false);

/// <summary>An accounting report of a mode (analytic, journal, ledger) over a date and account code range.</summary>
internal sealed record AccountingReportFilter(string Mode, DateTime From, DateTime To, string? AccountFrom = null, string? AccountTo = null, bool Hidden = false);

/// <summary>Saves the layout of an open report designer session as a legacy (ERP) layout; Id 0 adds one.</summary>
internal sealed record AccountingLegacySave(Guid Session, int Id, string Name, string? Version = null);

/// <summary>One legacy layout with the content version the list gave.</summary>
internal sealed record AccountingLegacyDefault(int Id, string Version);

/// <summary>Opens the report designer over a report's data with a legacy layout (0 = an empty design).</summary>
internal sealed record AccountingWorkspaceOpen(AccountingReportFilter Filter, int LayoutId = 0, string? Version = null);

/// <summary>Deletes or marks checked several vouchers at once; Version is the one the preview gave.</summary>
internal sealed record AccountingVoucherBatch(string Action, int[] Ids, string Scope, string? Version = null);

/// <summary>Copies vouchers into another company the user may use; Version is the one the preview gave.</summary>
internal sealed record AccountingVoucherTransfer(int TargetCompanyId, int[] Ids, string Scope, string? Version = null);
