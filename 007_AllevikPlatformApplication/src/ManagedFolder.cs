namespace Allevik.Platform.Application;

/// <summary>
/// A document library folder: Parent 0 is the root; a private folder is seen only by its Owner.
/// </summary>
public sealed record ManagedFolder(int Id, int Parent, bool Private, int Owner);
