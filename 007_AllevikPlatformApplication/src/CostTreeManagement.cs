namespace Allevik.Platform.Application;

/// <summary>Single line of a cost sheet tree: Quantity/Kg/Price and per-operation Minutes.</summary>
public sealed record CostTreeLine(decimal Quantity, decimal Kg, decimal Price,
    IReadOnlyDictionary<int, decimal> Minutes);

/// <summary>Material and operation total of a tree line.</summary>
public sealed record CostTreeLineTotal(decimal Material, decimal Operation);
