namespace Allevik.Platform.Server;

/// <summary>
/// A settlement (closing link) of an invoice's account movement that a cancellation must undo.
/// </summary>
internal sealed record InvoiceSettlementRow(int Id, int MovementId, int SettledMovementId, decimal Amount, DateTime Date);
