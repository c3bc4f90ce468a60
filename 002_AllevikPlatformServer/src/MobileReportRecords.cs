/*
 * Positional record types carry mobile report data: layout inputs, executions that pair query and
 * report ids and versions with query values and a data snapshot, saves with parameters and grants,
 * and stock analysis criteria.
 */
namespace Allevik.Platform.Server;

internal sealed record MobileReportLayoutInput
    (string Scope, string Version, string Layout);

internal sealed record MobileReportExecution(
    int QueryId,
    string QueryVersion,
    int ReportId,
    string ReportVersion,
    Dictionary<string, object?> Query,
    Application.ReportDataSnapshot Snapshot);

internal sealed record MobileReportSave(
    int Id,
    string Scope,
    string Version,
    string Name,
    string Description,
    int QueryId,
    string Html,
    bool Prepare,
    bool CustomerReport,
    MobileReportParameter[] Parameters,
    MobileReportGrant[] Grants);

internal sealed record MobileReportParameter
    (string Name, string Caption, string Type, string Value);

internal sealed record MobileReportGrant(string Code, bool Allowed);

/// <summary>
/// MaterialType is an optional positional parameter, so callers that leave it out get 0.
/// </summary>
internal sealed record MobileStockAnalysis(
    DateTime From,
    DateTime To,
    string[] Warehouses,
    int MaterialType = 0);
