
/*
 * Record pairing a CostingMovement with its material product, unit, lot number and two flags.
 */
#pragma warning disable IDE0130
namespace Allevik.Platform.Application;
#pragma warning restore IDE0130

public sealed record CostingLine(
    CostingMovement Movement,
    string Unit,
    bool Free,
    bool ExcludeWaste,
    string LotNumber,
    CostingProduct Material);
