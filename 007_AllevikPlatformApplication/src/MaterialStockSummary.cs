namespace Allevik.Platform.Application;

/// <summary>
/// Quantities and costs of one material up to a date, as MaterialMovementCalculations.Calculate
/// gives them. Fifo is the average unit cost of the stock on hand, valued at the latest receipts.
/// </summary>
public sealed record MaterialStockSummary(
    decimal Receipts,
    decimal Outputs,
    decimal Balance,
    decimal ReceiptNet,
    decimal OutputNet,
    decimal DaysOfStock,
    decimal Fifo,
    decimal LastEntryCost,
    DateTime? LastEntryDate,
    decimal ReferenceCost,
    decimal Value);
