namespace Allevik.Platform.Application;

/// <summary>
/// Line amounts as the ERP computes them for imported invoice lines. Discounts[i] is the amount
/// taken by the i-th discount rate.
/// </summary>
public sealed record ErpImportedLineAmounts(decimal Gross, decimal Discount, decimal Net, decimal Tax, decimal Total, decimal[] Discounts);

public static class ErpImportedInvoiceRules
{
    /// <summary>
    /// Gross is quantity × price; the discount rates compound on what remains (100 with 10% then 5%
    /// leaves 85.5); VAT is taken on the net. Every amount is rounded to 2 decimals.
    /// </summary>
    public static ErpImportedLineAmounts Amounts(decimal quantity, decimal price, decimal vat, decimal[] discounts)
    {
        if (discounts is null || discounts.Any(d => d is < 0 or > 100) || vat < 0) throw new ArgumentException("İskonto veya KDV oranı geçersiz.");
        var gross = Math.Round(quantity * price, 2, MidpointRounding.AwayFromZero);
        var remaining = gross;
        var cuts = discounts.Select(rate =>
        {
            var cut = Math.Round(remaining * rate / 100m, 2, MidpointRounding.AwayFromZero);
            remaining -= cut;
            return cut;
        }).ToArray();
        var tax = Math.Round(remaining * vat / 100m, 2, MidpointRounding.AwayFromZero);
        return new(gross, gross - remaining, remaining, tax, remaining + tax, cuts);
    }
}
