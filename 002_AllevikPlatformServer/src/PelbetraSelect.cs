/*
 * Immutable selection of names with a mode, where Directory defaults to false.
 */
namespace Allevik.Platform.Server;

internal sealed record PelbetraSelect(int Mode, string[] Names, bool Directory = false);
