namespace Allevik.Platform.Application;

/// <summary>
/// An amount as typed (invariant culture) and the date it falls due.
/// </summary>
public sealed record CustomerMaturityLine(string Amount, DateTime DueDate);
