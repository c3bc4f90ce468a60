namespace Allevik.Platform.Server;

/// <summary>
/// Save request for a bank definition or account card, with its department; Values holds each
/// field as a string.
/// </summary>
internal sealed record BankSaveRequest(int Id, string Version, string Scope, Dictionary<string, string> Values, string Department);
