namespace Allevik.Platform.Server;

/// <summary>
/// A corrected map location of a customer card (BranchId 0) or of one of its branches.
/// </summary>
internal sealed record CustomerMapLocationSave(int CustomerId, int BranchId, decimal? Latitude, decimal? Longitude, string Version);
