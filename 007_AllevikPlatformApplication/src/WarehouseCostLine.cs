/*
 * Nullable gross and quantities per id, the input to cost allocation.
 */
namespace Allevik.Platform.Application;

public sealed record WarehouseCostLine(int Id, decimal? Gross, decimal? BaseQuantity, decimal? Quantity);
