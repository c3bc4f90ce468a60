namespace Allevik.Platform.Server;

/// <summary>
/// Renumbers the journal entries dated Start..End, continuing after LastNumber.
/// </summary>
internal sealed record JournalNumberingRequest(DateTime Start, DateTime End, int LastNumber);

/// <summary>
/// A confirmed renumbering: the request plus the scope and version of the preview it was shown.
/// </summary>
internal sealed record JournalNumberingSave(DateTime Start, DateTime End, int LastNumber, string Scope, string Version);

/// <summary>
/// What a renumbering would do: the number before the range, the entry count and the first and
/// last numbers assigned (null when no entry falls in the range).
/// </summary>
internal sealed record JournalNumberingPreview(string Scope, string Version, int Previous, int Count, int? First, int? Last);
