namespace Allevik.Platform.Application;

/// <summary>
/// Tolerance of the purchase price check: ToleranceType 1 takes Percent of the basis, any other
/// type the absolute Amount.
/// </summary>
public sealed record PurchaseDisputeOptions(int ToleranceType, decimal Percent, decimal Amount);
/// <summary>
/// One invoice line checked against its order (or the previous purchase): the accepted quantity,
/// reference and invoiced price, the differences as amounts, the status code (0 none, 1 quantity,
/// 2 price, 3 both) and whether the tolerance is exceeded.
/// </summary>
public sealed record PurchaseDisputeLine(int Id, int? OrderDetailId, int? DispatchDetailId, int? MaterialId, decimal? Ordered, decimal? Accepted, decimal Quantity,
    decimal ReferencePrice, decimal Price, decimal? QuantityOver, decimal QuantityDifference, decimal PriceDifference, short Status, bool Exceeded);
/// <summary>
/// The invoice's payment status (0 suitable, 1 blocked, 2 released, 3 not checked), the summed
/// differences and the log action.
/// </summary>
public sealed record PurchaseDisputeDecision(short Status, bool Blocked, decimal QuantityDifference, decimal PriceDifference, string Action);
