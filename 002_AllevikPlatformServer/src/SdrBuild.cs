namespace Allevik.Platform.Server;

/// <summary>
/// The SDR packages built for one export, with the warnings met while building them.
/// </summary>
internal sealed record SdrBuild(List<SdrBatch> Batches, string[] Warnings);
