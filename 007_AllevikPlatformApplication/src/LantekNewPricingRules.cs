/*
 * Computes a quote's component amounts from unit prices, then sums tax lines into totals with VAT
 * and withholding, turning any arithmetic exception in a component into zero.
 */
namespace Allevik.Platform.Application;

public sealed record LantekNewPriceInputs(decimal Quantity, decimal NetKg, decimal Minutes, decimal MaterialPrice, decimal CuttingPrice, decimal BendingPrice, decimal PlasmaPrice, decimal ScrapPrice);
public sealed record LantekNewPriceAmounts(decimal Material, decimal Cutting, decimal Bending, decimal Plasma, decimal Scrap, decimal Net);
public sealed record LantekNewTaxLine(decimal Net, decimal VatRate, decimal WithholdingRate);
public sealed record LantekNewPriceTotals(decimal Net, decimal Tax, decimal Withholding, decimal Total);

public static class LantekNewPricingRules
{
    /// <summary>
    /// An overflow or divide-by-zero inside the lambda yields 0 for that component instead of
    /// failing the whole calculation.
    /// </summary>
    private static decimal Component(Func<decimal> value)
    {
        try { return value(); }
        catch (ArithmeticException) { return 0m; }
    }

    public static LantekNewPriceAmounts Amounts(LantekNewPriceInputs input)
    {
        var material = Component(() => input.MaterialPrice * input.Quantity);
        var cutting = Component(() => input.CuttingPrice * input.Minutes);
        var bending = Component(() => input.BendingPrice * input.Quantity);
        var plasma = Component(() => input.PlasmaPrice * input.Quantity);
        // Scrap is priced on Quantity minus NetKg and subtracted from Net, e.g. Quantity 10, NetKg
        // 8, price 2 gives 4.
        var scrap = Component(() => input.ScrapPrice * (input.Quantity - input.NetKg));

        return new LantekNewPriceAmounts(material, cutting, bending, plasma, scrap, material + bending + cutting + plasma - scrap);
    }

    public static LantekNewPriceTotals Totals(IEnumerable<LantekNewTaxLine> lines)
    {
        decimal net = 0, tax = 0, withholding = 0;
        foreach (var line in lines)
        {
            var vat = Component(() => line.Net / 100m * line.VatRate);

            net += line.Net;
            tax += vat;
            // Withholding applies to the VAT amount, not the net: Net 200 at VatRate 21 gives 42,
            // and rate 0.5 withholds 21, so the total is 221.
            withholding += Component(() => vat * line.WithholdingRate);
        }

        return new LantekNewPriceTotals(net, tax, withholding, net + tax - withholding);
    }

    /// <summary>
    /// A null, zero or negative payda returns 0, and a positive payda with null pay returns null.
    /// </summary>
    public static decimal? SelectedMaterialWithholding(decimal? pay, decimal? payda) => payda > 0m ? pay is null || payda is null ? null : pay.Value / payda.Value : 0m;
}
