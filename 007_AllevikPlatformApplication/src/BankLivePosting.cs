/*
 * Identifies a posted movement by its id plus a version string.
 */
namespace Allevik.Platform.Application;

public sealed record BankLivePosting(int MovementId, string Version);
