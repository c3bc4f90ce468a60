namespace Allevik.Platform.Server;

/// <summary>
/// A Liper import: the pasted source text, and for execute the version of the preview it confirms.
/// </summary>
internal sealed record LiperImportCommand(string Text, string Version = "", bool Confirmed = false);
