/*
 * Declares immutable records for the stock console: the query filter with its defaults, and one
 * card row with its sale and purchase values.
 */
namespace Allevik.Platform.Application;

public sealed record StockConsoleFilter(
    DateOnly To,
    string[] Warehouses,
    string CodeFrom = "",
    string CodeTo = "",
    int CostMethod = 2,
    string GroupBy = "category",
    string Status = "active");

public sealed record StockConsoleCard(
    int Id,
    string Code,
    string Name,
    string GroupCode,
    string GroupName,
    string Unit,
    DateTime? Created,
    decimal Sale,
    decimal Purchase);
