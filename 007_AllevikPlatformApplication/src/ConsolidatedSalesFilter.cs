namespace Allevik.Platform.Application;

/// <summary>
/// SaleType is "materials", "services" or "all"; Visibility is "all", "hidden" or "normal".
/// </summary>
public sealed record ConsolidatedSalesFilter(
    int[] Companies,
    DateOnly From,
    DateOnly To,
    string SaleType = "materials",
    bool IncludeDispatch = false,
    string Visibility = "normal");
