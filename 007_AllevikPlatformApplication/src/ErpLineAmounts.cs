/*
 * Computes an order line's amount, discount, subtotal, VAT, withholding, total and unit prices,
 * plus their foreign-currency equivalents. With an entered total, the values are derived backwards
 * from that total. Otherwise they are built forwards in double arithmetic from the unit price.
 */
namespace Allevik.Platform.Application
{
    public static class ErpLineAmounts
    {
        public static OrderLineAmounts Calculate(OrderLineInput line, bool vatIncluded, InvoiceCurrency currency, bool preserveForeignPriceWhenTotalZero = false)
        {
            if (line.EnteredTotal is { } total)
            {
                (decimal reverseAmount, decimal reverseSubTotal, decimal vat, decimal unitPrice) = DocumentReverseAmounts.FromTotal(total, line.Quantity, line.Vat, line.Discounts);
                // Withholding is the VAT share WithholdingPay/WithholdingDenominator; for example,
                // VAT 100 at 5/10 withholds 50, leaving 50 as VAT.
                decimal pay = vat > 0 && line.WithholdingDenominator != 0 ? vat / line.WithholdingDenominator * line.WithholdingPay : 0;
                return new OrderLineAmounts(reverseAmount, reverseAmount - reverseSubTotal, reverseSubTotal, vat - pay, pay, total, unitPrice, total == 0 ? 0 : unitPrice / currency.Rate, total / currency.Rate);
            }

            double priceTL = (double)line.Price;
            double vatRate = (double)line.Vat;
            if (line.PriceMode == "currency")
            {
                priceTL = (double)line.ForeignPrice! * (double)currency.Rate;
                // Strips included VAT from the converted price: 118 at 18% becomes 118 / 118 * 100
                // = 100.
                if (vatIncluded) { priceTL = priceTL / (100 + vatRate) * 100; }
            }
            else if (vatIncluded)
            {
                priceTL = priceTL / (100 + vatRate) * 100;
            }

            double amount = (double)line.Quantity * priceTL;
            double subTotal = amount;
            // Discounts compound on the running subtotal, so 100 with 10% then 10% gives 90 and
            // then 81, not 80.
            foreach (decimal rate in line.Discounts) { subTotal -= subTotal / 100 * (double)rate; }
            subTotal = Math.Max(0, subTotal);

            double discountAmount = amount - subTotal;
            double vatAmount = subTotal / 100 * vatRate;
            double vatPay = vatAmount > 0 && line.WithholdingPay != 0 && line.WithholdingDenominator != 0 ? (vatAmount / (double)line.WithholdingDenominator) * (double)line.WithholdingPay : 0;
            vatAmount -= vatPay;

            // The foreign unit price is the entered ForeignPrice in currency mode and the TL price
            // divided by the rate otherwise. It becomes 0 when the total is zero, unless
            // preservation is requested for currency mode.
            return new OrderLineAmounts(
                (decimal)amount, (decimal)discountAmount, (decimal)subTotal, (decimal)vatAmount, (decimal)vatPay,
                (decimal)(subTotal + vatAmount), (decimal)priceTL,
                subTotal + vatAmount == 0 && !(preserveForeignPriceWhenTotalZero && line.PriceMode == "currency") ? 0 : line.PriceMode == "currency" ? line.ForeignPrice!.Value : (decimal)(priceTL / (double)currency.Rate),
                subTotal + vatAmount == 0 ? 0 : (decimal)((subTotal + vatAmount) / (double)currency.Rate));
        }
    }
}
