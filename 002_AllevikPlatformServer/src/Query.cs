/*
 * Immutable records for a query being saved: its three query texts, report parameters and function
 * entries, each function holding five parameter strings.
 */
namespace Allevik.Platform.Server;

internal sealed record MobileQueryFunction(string Name, bool Used, string Param1, string Param2, string Param3, string Param4, string Param5, string Company);

internal sealed record MobileQuerySave(int Id, string Scope, string Version, string Name, string Query, string Query2, string Query3, int? ReportType, bool DataMember, MobileReportParameter[] Parameters, MobileQueryFunction[] Functions);
/// <summary>
/// Holds only a scope and a version, with no query content.
/// </summary>
internal sealed record MobileQueryCopy(string Scope, string Version);
