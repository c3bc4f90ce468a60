/*
 * Pairs a resolved simple invoice line with its payment code.
 */
namespace Allevik.Platform.Server
{
internal sealed record SimpleOrderLine(SimpleInvoiceResolvedLine Resolved, string PaymentCode);
}
