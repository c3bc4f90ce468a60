namespace Allevik.Platform.Application;

/// <summary>
/// A material's grouping for the availability report: category, subcategory (code and name),
/// brand and the net kilograms of one main unit.
/// </summary>
public sealed record StockAvailabilityCard(int Id, string Category, string CategoryName, string Subcategory, string SubcategoryName, string Brand, decimal? NetKg);
/// <summary>
/// A material's stock at the console date: quantity in its main unit, net value by the cost
/// method and the last purchase price.
/// </summary>
public sealed record StockConsoleItem(int Id, string Code, string Name, string? Unit, decimal Quantity, decimal Net, decimal LastPurchasePrice);
