/*
 * Immutable records for a stock availability report, holding quantity totals per group and a
 * result that bundles item rows, grouped totals and overall counts.
 */
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;

public sealed record StockAvailabilityGroup(
	string Id,
	string Code,
	string Name,
	string Unit,
	int Products,
	decimal Real,
	decimal Sales,
	decimal Purchases,
	decimal Available,
	decimal Possible,
	decimal Shortage,
	decimal Net,
	decimal? NetKg
)
{
	public decimal SalesNet { get; init; }
	public decimal PurchasesNet { get; init; }
	/// <summary>
	/// Computed on each read rather than stored, so copies made with `with` stay consistent: Net
	/// 10, PurchasesNet 4 and SalesNet 3 give 11.
	/// </summary>
	public decimal PossibleNet => Net + PurchasesNet - SalesNet;
}

public sealed record StockAvailabilityResult(
	StockAvailabilityItem[] Items,
	StockAvailabilityGroup[] Categories,
	StockAvailabilityGroup[] Subcategories,
	StockAvailabilityGroup[] Units,
	decimal Net,
	int Products,
	int Shortages,
	int Negative
);
