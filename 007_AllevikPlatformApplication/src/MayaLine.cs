/*
 * Immutable record holding one line's item, quantity, price, VAT and total figures, compared by
 * value; it computes nothing itself.
 */
using System;

namespace Allevik.Platform.Application
{
    /// <summary>
    /// The trailing parameters are optional and default to null or empty strings, so callers may
    /// omit them.
    /// </summary>
    public sealed record MayaLine(string Code, string Name, string Unit
        , string Warehouse, decimal Quantity, decimal Price, decimal Vat
        , decimal Discount, decimal Net, decimal VatAmount, decimal Total
        , string Currency, string Position, decimal? SourcePrice = null
        , string DiscountRate = "", DateTime? Created = null, string StorageLocation = ""
        , DateTime? CreatedTime = null);
}
