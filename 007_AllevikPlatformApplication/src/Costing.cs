/*
 * Defines immutable records for costing: a raw stock movement, a FIFO price entry with a flag for
 * repricing, and a reduced product view. Only the movement record holds logic, deriving its unit
 * cost through the shared material-movement calculation rather than computing it itself.
 */
namespace Allevik.Platform.Application;

/// <summary>
/// Movimiento crudo para costeo
/// </summary>
public sealed record CostingMovement(
    int Id,
    int MaterialId,
    DateTime Date,
    int Type,
    int Direction,
    decimal Quantity,
    decimal UnitFactor,
    decimal DocumentQuantity,
    decimal Price,
    decimal Net,
    decimal? WarehouseCost,
    decimal? WarehousePrice,
    decimal? ExpenseCost,
    decimal? ExpensePrice,
    decimal? ForeignCost,
    decimal? ForeignPrice,
    decimal? DiscountCost,
    decimal? DiscountPrice,
    string Warehouse,
    string? Department,
    int LotId = 0
)
{
    /// <summary>
    /// Recomputed on every read: it builds a new MaterialCostMovement, passing the discount fields
    /// as the income arguments, and leaves out MaterialId, Price, UnitFactor, DocumentQuantity,
    /// Department and LotId.
    /// </summary>
    public decimal Cost =>
        MaterialMovementCalculations.UnitCost(new MaterialCostMovement(
            Id: Id,
            Date: Date,
            Direction: Direction,
            Type: Type,
            Quantity: Quantity,
            Net: Net,
            WarehouseCost: WarehouseCost,
            WarehouseUnitCost: WarehousePrice,
            Expense: ExpenseCost,
            ExpenseUnit: ExpensePrice,
            ForeignCost: ForeignCost,
            ForeignUnit: ForeignPrice,
            Income: DiscountCost,
            IncomeUnit: DiscountPrice,
            Warehouse: Warehouse
        ));
}

/// <summary>
/// Precio FIFO
/// </summary>
public sealed record CostingFifoValue(
    int Id,
    decimal Price,
    bool Reprice
);

/// <summary>
/// Producto simplificado para costeo
/// </summary>
public sealed record CostingProduct(
    int Id,
    string Code,
    string Name,
    string? Category,
    string? Subcategory
);
