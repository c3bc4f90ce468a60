namespace Allevik.Platform.Application;

/// <summary>
/// The document totals, rounded to kuruş, with the lines in the order of the input lines. ExtraTax
/// holds the extra taxes that raise the total and StopajTax the withheld ones.
/// </summary>
public sealed record InvoiceAmounts(InvoiceLineAmounts[] Lines, decimal Gross, decimal Discount, decimal GeneralDiscount, decimal Net, decimal Tax, decimal Total,
    InvoiceVatBreakdown[] VatGroups, decimal Withholding, decimal ExtraTax, decimal? ForeignTotal, decimal? ForeignTax, decimal StopajTax);
/// <summary>
/// One line's unrounded amounts: Discount includes the general discount; Tax is after withholding.
/// </summary>
public sealed record InvoiceLineAmounts(decimal Gross, decimal Discount, decimal GeneralDiscount, decimal Net, decimal Tax, decimal Total, decimal UnitPrice,
    decimal[] ItemDiscounts, decimal Withholding, decimal ExtraTax)
{
    /// <summary>
    /// The net unit price in the line's currency, as invariant text.
    /// </summary>
    public string ForeignUnitPriceText { get; init; } = "";
}
public sealed record InvoiceVatBreakdown(decimal Rate, decimal Net, decimal Tax);
