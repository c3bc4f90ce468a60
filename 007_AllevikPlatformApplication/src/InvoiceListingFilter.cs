namespace Allevik.Platform.Application;

/// <summary>
/// The invoice report ("2-3-17") and invoice listing filter. Departments are required; the other
/// lists restrict only when non-empty. Visibility is "all", "hidden" or "normal".
/// </summary>
public sealed record InvoiceListingFilter(
    string Program,
    DateOnly From,
    DateOnly To,
    string[]? Departments,
    int[]? Types = null,
    string CodeFrom = "",
    string CodeTo = "",
    string[]? Groups = null,
    string[]? Usages = null,
    string[]? Sectors = null,
    int[]? Salespeople = null,
    string? Visibility = "all");
