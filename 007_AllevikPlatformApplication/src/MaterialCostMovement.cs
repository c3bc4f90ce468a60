namespace Allevik.Platform.Application;

/// <summary>
/// One stock movement line (BelgeDetaylari) with its costs: Direction is GirisCikisKodu (1 in,
/// -1 out), Type the document type. Each reflected cost (warehouse, expense, foreign trade,
/// income) comes as a total and, when stored, as a per-unit figure.
/// </summary>
public sealed record MaterialCostMovement(
    long Id,
    DateTime Date,
    int Direction,
    int Type,
    decimal? Quantity,
    decimal? Net,
    decimal? WarehouseCost,
    decimal? WarehouseUnitCost,
    decimal? Expense,
    decimal? ExpenseUnit,
    decimal? ForeignCost,
    decimal? ForeignUnit,
    decimal? Income,
    decimal? IncomeUnit,
    string Warehouse);
