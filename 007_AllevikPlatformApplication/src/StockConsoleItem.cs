namespace Allevik.Platform.Application;

/// <summary>
/// One material's stock at the filter date, valued with the filter's cost method.
/// </summary>
public sealed record StockConsoleItem(
    int Id,
    string Code,
    string Name,
    string GroupCode,
    string GroupName,
    string Unit,
    decimal Quantity,
    decimal UnitCost,
    decimal Net,
    decimal LastPurchasePrice,
    decimal SalePrice);

public sealed record StockConsoleGroup(
    string Code,
    string Name,
    int Products,
    decimal Quantity,
    decimal Net);

/// <summary>
/// Availability is filled only when open orders are read as well.
/// </summary>
public sealed record StockConsoleResult(
    StockConsoleItem[] Items,
    StockConsoleGroup[] Groups,
    decimal Net,
    int Products,
    int Negative)
{
    public StockAvailabilityResult? Availability { get; init; }
}

public sealed record StockAvailabilityCard(
    int Id,
    string Category,
    string CategoryName,
    string Subcategory,
    string SubcategoryName,
    string Brand,
    decimal? NetKg);
