namespace Allevik.Platform.Application;

/// <summary>
/// A table whose rows still link to a customer card (any of Columns holding its id) and so block
/// its deletion; Label names it to the user.
/// </summary>
public sealed record CustomerDeleteDependency(string Label, string Table, IReadOnlyList<string> Columns);
