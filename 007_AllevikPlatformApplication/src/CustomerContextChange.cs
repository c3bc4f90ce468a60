namespace Allevik.Platform.Application;

/// <summary>
/// The card columns a context command writes and the message that logs it.
/// </summary>
public sealed record CustomerContextChange(Dictionary<string, object?> Values, string Description);
