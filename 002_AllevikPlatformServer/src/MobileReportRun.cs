/*
 * Every member has a default, so an empty run has Id and QueryId zero.
 */
namespace Allevik.Platform.Server;

internal sealed record MobileReportRun(int Id = 0, int QueryId = 0, MobileReportParameter[]? Parameters = null, string? Version = null);
