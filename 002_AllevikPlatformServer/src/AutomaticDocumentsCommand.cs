/*
 * Immutable records pairing a special closing filter with version and confirmation, and projects
 * with options and version.
 */
namespace Allevik.Platform.Server;
using Allevik.Platform.Application;

internal sealed record AutomaticSpecialClosingCommand(
    AutomaticSpecialClosingFilter Filter, string? Version = null, bool Confirmed = false);

internal sealed record AutomaticSpecialClosingSettings(
    object?[] Projects, AutomaticSpecialClosingOptions Options, string Version);
