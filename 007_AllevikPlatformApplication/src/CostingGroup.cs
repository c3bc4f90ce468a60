
/*
 * Record grouping a product's input and output CostingLine arrays under an id and number.
 */
#pragma warning disable IDE0130
namespace Allevik.Platform.Application;
#pragma warning restore IDE0130

public sealed record CostingGroup(
    int Id,
    string Number,
    int DefinitionId,
    bool Tree,
    CostingProduct Product,
    CostingLine[] Inputs,
    CostingLine[] Outputs);
