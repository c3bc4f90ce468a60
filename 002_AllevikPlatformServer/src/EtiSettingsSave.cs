namespace Allevik.Platform.Server;

/// <summary>
/// The Eti Esgo parameter screen's save: the scope captured when the screen opened, the version
/// of the settings read then, and the import choices to keep.
/// </summary>
internal sealed record EtiSettingsSave(string Scope, string Version, EtiEsgoOptions Options);
