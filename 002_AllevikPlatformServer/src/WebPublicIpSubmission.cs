/*
 * Record carrying a public IP proof and an optional reported IP; its ToString override prints
 * neither value.
 */
namespace Allevik.Platform.Server;

internal sealed record WebPublicIpSubmission(string Proof, string? ReportedIp = null)
{
    public override string ToString() => "Web App public IP proof (hidden)";
}
