/*
 * Immutable record of a material's sequence, previous factor and price.
 */
namespace Allevik.Platform.Server;
internal sealed record FarmUnitChange (
    int MaterialId,
    int Sequence,
    decimal PreviousFactor,
    decimal Price);
