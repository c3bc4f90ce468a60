namespace Allevik.Platform.Server;

/// <summary>
/// One SDR export request. UserName and Password override the saved credentials when given;
/// SaveCredentials stores them, checked against CredentialVersion.
/// </summary>
internal sealed record SdrCommand(string Scope, DateTime Start, DateTime End, bool DateFilter, bool CategoryFilter, string? Category,
    string? UserName = null, string? Password = null, bool SaveCredentials = false, string? CredentialVersion = null);
