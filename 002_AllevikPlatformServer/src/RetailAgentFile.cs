namespace Allevik.Platform.Server;

/// <summary>
/// One file of a prepared NCR export, handed to the retail agent.
/// </summary>
internal sealed record RetailAgentFile();
