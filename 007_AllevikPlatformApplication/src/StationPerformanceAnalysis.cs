/*
 * Declares station performance shapes: shifts with optional sales and collections, period
 * aggregates with averages, and changes between periods.
 */
namespace Allevik.Platform.Application;

public sealed record StationPerformanceShift(int Id, DateTime Opening, decimal? Sales, decimal? Collections);
public sealed record StationPerformancePeriod(int Count, decimal Sales, decimal Collections, decimal Difference, decimal AverageSales, decimal AverageCollections, decimal CurrentVsAverageSales);
public sealed record StationPerformanceChange(decimal Sales, decimal SalesPercent, decimal Collections, decimal CollectionsPercent, decimal Difference);
