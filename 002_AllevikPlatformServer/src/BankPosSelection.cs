namespace Allevik.Platform.Server;

/// <summary>
/// A POS movement picked for settlement, with the version it was listed at.
/// </summary>
internal sealed record BankPosSelection(int Id, string Version);
