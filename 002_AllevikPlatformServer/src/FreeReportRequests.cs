using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>A free report or query saved or deleted from its list screen; Version guards a stale edit.</summary>
internal sealed record FreeReportChange(string Scope, int Id, string? Version = null, Dictionary<string, JsonElement>? Values = null, ExcelFunctionParameter[]? Parameters = null);
/// <summary>The SQL and parameters of a query being previewed before it is saved.</summary>
internal sealed record FreeReportDraft(string Sql, ExcelFunctionParameter[]? Parameters = null);
/// <summary>Values replace the parameters' Deger by parameter name.</summary>
internal sealed record FreeReportRun(string Scope, int Id, FreeReportDraft? Draft = null, Dictionary<string, string>? Values = null);
internal sealed record FreeReportRuntimeOpen(string Scope, int Id, bool Editable = false, bool Filter = false, Dictionary<string, string>? Values = null);
internal sealed record FreeReportRuntimeSave(Guid SessionId);
internal sealed record FreeReportRuntimeUpload(Guid SessionId, byte[]? Content);
internal sealed record FreeReportImport(string Scope, string Xml);
