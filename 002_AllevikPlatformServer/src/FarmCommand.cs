/*
 * Immutable command record; an omitted Status becomes 1 and Bulk null.
 */
namespace Allevik.Platform.Server;
internal sealed record FarmCommand(
    string Action,
    int Id,
    string Version,
    string Scope,
    int Status = 1,
    FarmBulk? Bulk = null);
