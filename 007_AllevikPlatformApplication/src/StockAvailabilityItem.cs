/*
 * Immutable records describe stock availability: order lines per material, and per-material items
 * with quantities and a computed net figure.
 */
namespace Allevik.Platform.Application;

public sealed record StockAvailabilityOrder(
    int MaterialId,
    int Type,
    decimal Quantity,
    decimal Fulfilled
);

public sealed record StockAvailabilityItem(
    int Id,
    string Code,
    string Name,
    string Category,
    string CategoryName,
    string Subcategory,
    string SubcategoryName,
    string Brand,
    string Unit,
    decimal Real,
    decimal Sales,
    decimal Purchases,
    decimal Available,
    decimal Possible,
    decimal Shortage,
    decimal Net,
    decimal? NetKg,
    string State
)
{
    /// <summary>
    /// Not part of the positional constructor, so this stays 0 unless set in an initializer or a
    /// with-expression.
    /// </summary>
    public decimal SalesNet { get; init; }
    public decimal PurchasesNet { get; init; }
    /// <summary>
    /// Recomputed on each read; for example, Net 10, PurchasesNet 5 and SalesNet 3 give 12.
    /// </summary>
    public decimal PossibleNet => Net + PurchasesNet - SalesNet;
}
