/*
 * Records for Nextrack option values and a connection-definition save request.
 */
namespace Allevik.Platform.Server;

sealed record NextrackOptions(string? Department, string? Project, string? Depot);
/// <summary>
/// String formatting of this record shows only a fixed label, not ApiKey or other members.
/// </summary>
sealed record NextrackParameterSave(string Version, string Address, string Project, string Prefix,
    string Depot, string? ApiKey = null, bool ClearKey = false, int CopyLegacyId = 0)
{ public override string ToString() => "Nextrack bağlantı tanımı"; }
