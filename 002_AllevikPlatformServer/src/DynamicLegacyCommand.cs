/*
 * Immutable record holding an integer Id with Version and Scope strings.
 */
namespace Allevik.Platform.Server;

internal sealed record DynamicLegacyCommand(int Id, string Version, string Scope);
