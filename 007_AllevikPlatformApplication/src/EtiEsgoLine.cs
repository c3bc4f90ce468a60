/*
 * Immutable priced line holding a discount array and a transaction index.
 */
namespace Allevik.Platform.Application;

public sealed record EtiEsgoLine( String Code, String Unit, Decimal Quantity, Decimal Price, Decimal Vat, Decimal[] Discounts, Int32 TransactionIndex );
