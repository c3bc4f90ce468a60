namespace Allevik.Platform.Server;

/// <summary>
/// The Lantek connection settings saved for one integration key. A null password keeps the
/// stored one; ClearPassword removes it.
/// </summary>
internal sealed record LantekSettingsCommand(string Version, string Server, string Database, string User, string? Password = null, bool ClearPassword = false);
