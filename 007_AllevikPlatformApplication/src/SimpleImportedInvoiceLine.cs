namespace Allevik.Platform.Application;

/// <summary>
/// A line of an imported invoice. Net, Tax and Total are the source's own figures, 0 when the
/// source gives only price and discounts; ExtraTaxRate is a percent of the net.
/// </summary>
public sealed record SimpleImportedInvoiceLine(decimal Quantity, string Unit, decimal Price, decimal Vat, decimal[] Discounts, decimal Net, decimal Tax, decimal Total,
    string Description, decimal ExtraTaxRate, string? ExtraTaxCode, string? DetailDescription = null, int UnitSequence = 0, decimal? UnitFactor = null);
/// <summary>
/// An imported line's amounts: Amount is quantity × price, Discounts the six discount amounts,
/// Price the unit price written on the document line.
/// </summary>
public sealed record SimpleImportedLineAmounts(decimal Gross, decimal Amount, decimal Discount, decimal Net, decimal Tax, decimal Total, decimal[] Discounts, decimal ExtraTax, decimal Price);

public static class ErpSimpleInvoiceRules
{
    /// <summary>
    /// Discounts compound on quantity × price. A line whose source gave a total keeps the source's
    /// net, tax and total; otherwise VAT and the extra tax are charged on the net.
    /// </summary>
    public static SimpleImportedLineAmounts Amounts(SimpleImportedInvoiceLine line)
    {
        var amount = line.Quantity * line.Price;
        var discounts = new decimal[6];
        var remaining = amount;
        for (var i = 0; i < Math.Min(6, line.Discounts?.Length ?? 0); i++) { discounts[i] = remaining * line.Discounts![i] / 100m; remaining -= discounts[i]; }
        if (line.Total != 0)
        {
            var extra = line.Net * line.ExtraTaxRate / 100m;
            return new(amount, amount, amount - line.Net, line.Net, line.Tax, line.Total, discounts, extra, line.Price);
        }
        var extraTax = remaining * line.ExtraTaxRate / 100m;
        var tax = remaining * line.Vat / 100m;
        return new(amount, amount, amount - remaining, remaining, tax, remaining + tax + extraTax, discounts, extraTax, line.Price);
    }

    /// <summary>
    /// Purchase returns (6) and the sales types 7–9 send goods out; purchases (1, 4) and sales
    /// returns (3) bring them in.
    /// </summary>
    public static bool Outgoing(int type) => type is 6 or 7 or 8 or 9;

    /// <summary>The customer movement type of an invoice type: 8 gives 28.</summary>
    public static int MovementType(int type) => type + 20;

    /// <summary>A payment definition's day count sets the due date from the document date; without one the supplied due date stays.</summary>
    public static DateTime Due(DateTime date, DateTime supplied, int? days) => days is null ? supplied : date.Date.AddDays(days.Value);
}
