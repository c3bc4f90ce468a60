namespace Allevik.Platform.Server;

/// <summary>
/// A file the browser uploads for an import: its name and its content as base64 text.
/// </summary>
internal sealed record OrderImportFile(string Name, string Content);
