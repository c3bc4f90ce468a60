/*
 * Carries the map sales date range plus an optional category and sector ids.
 */
namespace Allevik.Platform.Application;

public sealed record MapSalesFilter(DateOnly From, DateOnly To, string Category = "", int[]? Sectors = null);
