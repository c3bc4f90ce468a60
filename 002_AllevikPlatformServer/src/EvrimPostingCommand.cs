namespace Allevik.Platform.Server;

/// <summary>
/// Posts an Evrim pool record to accounting or removes its posting. The delete preview sends only
/// the id, with empty texts, both flags false and NumberMode "manual".
/// </summary>
internal sealed record EvrimPostingCommand(int Id, string Scope, string Version, bool Confirmed, bool Summarize, string Number, string NumberMode);
