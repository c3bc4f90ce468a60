namespace Allevik.Platform.Application;

/// <summary>
/// A line's share of the payment plan: its payment code (0 for none) and total.
/// </summary>
public sealed record InvoicePaymentPlanLine(int PaymentId, decimal Total);
