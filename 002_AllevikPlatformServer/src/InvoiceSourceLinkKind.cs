/*
 * Tells whether an invoice's source link points to a quote or an order.
 */
namespace Allevik.Platform.Server;

internal enum InvoiceSourceLinkKind
{
    Quote = 0,
    Order = 1
}
