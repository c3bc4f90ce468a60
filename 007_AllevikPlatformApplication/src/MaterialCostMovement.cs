namespace Allevik.Platform.Application;

/// <summary>
/// A stock movement as costing reads it (BelgeDetaylari): Direction is GirisCikisKodu (1 in,
/// -1 out), Quantity the main-unit quantity. The reflected costs (warehouse, expense, foreign
/// trade) and the price-difference income come as totals with an optional stored unit figure.
/// </summary>
public sealed record MaterialCostMovement(long Id, DateTime Date, int Direction, int Type, decimal? Quantity, decimal? Net,
    decimal? WarehouseCost, decimal? WarehouseUnitCost, decimal? Expense, decimal? ExpenseUnit, decimal? ForeignCost, decimal? ForeignUnit,
    decimal? Income, decimal? IncomeUnit, string Warehouse);
