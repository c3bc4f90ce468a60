/*
 * Immutable records for an import pool request: scope, id-version selections, line limit,
 * confirmation.
 */
namespace Allevik.Platform.Server;

internal sealed record ImportPoolSelection(int Id, string Version);

internal sealed record ImportPoolCommand(
    string Scope,
    ImportPoolSelection[] Records,
    int LineLimit = 25,
    bool Confirmed = false);
