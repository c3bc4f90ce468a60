
/*
 * Record of definition, center and product ids; an omitted Product defaults to null.
 */
#pragma warning disable IDE0130
namespace Allevik.Platform.Application;
#pragma warning restore IDE0130

public sealed record CostingBinding(
    int DefinitionId,
    bool Tree,
    int CenterId,
    int ProductId,
    string Number,
    CostingProduct Product = null);
