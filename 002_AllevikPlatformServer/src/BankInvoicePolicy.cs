namespace Allevik.Platform.Server;

/// <summary>
/// What the user may do with bank service invoices: create, update, delete, whether purchases need
/// a cost center, whether an invoice may be cancelled and whether posted (accounted) records may be
/// changed.
/// </summary>
internal sealed record BankInvoicePolicy(bool Add, bool Update, bool Delete, bool CostCenterRequired, bool Cancel, bool ChangeAccounted);

/// <summary>
/// The bank voucher, the invoice and the bank movement an invoice was posted with, and the invoice total.
/// </summary>
internal sealed record BankInvoiceResult(int VoucherId, int InvoiceId, int MovementId, decimal Total);
