/*
 * Positional records carrying email index changes, scope requests and email changes; optional
 * values default to null when omitted.
 */
namespace Allevik.Platform.Server;

using System.Text.Json;
using Contracts;

internal sealed record EmailIndexChange(string Scope, int TaskId, string TaskVersion, int Id, string Version, string Action, Dictionary<string, string>? Values = null);
internal sealed record EmailScopeRequest(string Scope);
/// <summary>
/// Record equality compares the dictionaries and arrays by reference, not contents; Copy defaults
/// to false.
/// </summary>
internal sealed record EmailChange(string Scope, int Id, string Version, Dictionary<string, JsonElement>? Values = null, ExcelFunctionParameter[]? Parameters = null, Dictionary<string, JsonElement>[]? Timers = null, bool Copy=false);
