namespace Allevik.Platform.Application;

/// <summary>
/// One consolidated sale row.
/// </summary>
/// <param name="Company">
/// Company code for the sale.
/// </param>
/// <param name="CompanyName">
/// Company display name.
/// </param>
/// <param name="Category">
/// Product category.
/// </param>
/// <param name="Salesperson">
/// Responsible salesperson.
/// </param>
/// <param name="Customer">
/// Customer code.
/// </param>
/// <param name="CustomerName">
/// Customer name.
/// </param>
/// <param name="Product">
/// Product code.
/// </param>
/// <param name="ProductName">
/// Product name.
/// </param>
/// <param name="Document">
/// Order document code.
/// </param>
/// <param name="DocumentName">
/// Order document name.
/// </param>
/// <param name="Net">
/// Net quantity.
/// </param>
/// <param name="Rate">
/// USD rate, or null when none is available.
/// </param>
public sealed record ConsolidatedSalesLine(
    string Company,
    string CompanyName,
    string Category,
    string Salesperson,
    string Customer,
    string CustomerName,
    string Product,
    string ProductName,
    string Document,
    string DocumentName,
    decimal Net,
    decimal? Rate);

/// <summary>
/// Aggregated net sales and USD amount for a report dimension.
/// </summary>
/// <param name="Key">
/// System grouping key.
/// </param>
/// <param name="Name">
/// Display value for the report.
/// </param>
/// <param name="Net">
/// Total sold quantity.
/// </param>
/// <param name="Usd">
/// Total USD amount.
/// </param>
/// <param name="Points">
/// Number of source sales rows in the group.
/// </param>
/// <param name="Products">
/// Number of different products in the group.
/// </param>
/// <param name="Documents">
/// Number of different order documents in the group.
/// </param>
/// <param name="MissingRates">
/// Number of source rows without a usable rate.
/// </param>
public sealed record ConsolidatedSalesRow(
    string Key,
    string Name,
    decimal Net,
    decimal Usd,
    int Points,
    int Products,
    int Documents,
    int MissingRates);

/// <summary>
/// Prepared report rows for general totals and detailed dimensions.
/// </summary>
/// <param name="Summary">
/// Overall totals.
/// </param>
/// <param name="Companies">
/// Totals by company.
/// </param>
/// <param name="Categories">
/// Totals by product category.
/// </param>
/// <param name="Salespeople">
/// Totals by salesperson.
/// </param>
/// <param name="Customers">
/// Totals by customer.
/// </param>
/// <param name="Products">
/// Totals by product.
/// </param>
/// <param name="Documents">
/// Totals by order document.
/// </param>
public sealed record ConsolidatedSalesResult(
    ConsolidatedSalesRow Summary,
    ConsolidatedSalesRow[] Companies,
    ConsolidatedSalesRow[] Categories,
    ConsolidatedSalesRow[] Salespeople,
    ConsolidatedSalesRow[] Customers,
    ConsolidatedSalesRow[] Products,
    ConsolidatedSalesRow[] Documents);
