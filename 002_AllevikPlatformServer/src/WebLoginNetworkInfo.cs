namespace Allevik.Platform.Server;

/// <summary>
/// Where a sign-in came from: the client's address, the public addresses the client reported and
/// the server has, and whether the client is inside the company network (null when unknown).
/// </summary>
internal sealed record WebLoginNetworkInfo(string? ClientIp, string? ClientPublicIp, string? ServerPublicIp, bool? Inside);
