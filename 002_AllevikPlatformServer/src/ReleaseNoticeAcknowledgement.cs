/*
 * Immutable record noting which release version was acknowledged, and in which scope.
 */
namespace Allevik.Platform.Server;

internal sealed record ReleaseNoticeAcknowledgement(string Version, string Scope);
