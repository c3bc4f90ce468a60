/*
 * Carries a material's computed cost, its source label and document date.
 */
namespace Allevik.Platform.Server;

internal sealed record MaterialAiCost(
    decimal? Value,
    string Source,
    DateTime? Date);
