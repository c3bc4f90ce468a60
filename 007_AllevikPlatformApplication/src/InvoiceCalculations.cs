/*
 * Validates an invoice edit request and works out per-line and document totals. Each line is
 * computed either forward from its price or backward from an entered total through
 * DocumentReverseAmounts. The per-line results are then summed, rounded to two decimals and
 * grouped by VAT rate. Arithmetic overflow is reported as an ArgumentException. A separate policy
 * class lists the sent, archived and controlled warnings, requires each one that applies to be
 * acknowledged, and rejects installment documents outright.
 */
using System.Globalization;
namespace Allevik.Platform.Application;
public static class InvoiceCalculations
{
    public static InvoiceAmounts Calculate(InvoiceEditInput input) => Calculate(input, false);
    /// <summary>
    /// The dispatch flag only affects lines that carry an entered total; the forward path never
    /// reads it.
    /// </summary>
    public static InvoiceAmounts Calculate(InvoiceEditInput input, bool dispatch)
    {
        // Decimal arithmetic throws OverflowException on very large quantities or prices, so
        // callers see the same exception type as for other invalid input.
        try { return CalculateCore(input, dispatch); }
        catch (OverflowException) { throw new ArgumentException("Fatura hesabı sayısal sınırı aşıyor. Miktar, fiyat ve tutarları kontrol edin."); }
    }
    static InvoiceLineAmounts ReverseLine(InvoiceEditInput input, InvoiceLineInput line, bool dispatch)
    {
        var r = DocumentReverseAmounts.FromTotal(line.EnteredTotal!.Value, line.Quantity, line.Vat, line.Discounts, dispatch ? 0m : input.GeneralDiscount);
        // Rebuilds the general discount from the discounted net: with a 10% general discount and a
        // net of 90, 90 / 0.9 − 90 = 10. When dispatch is set, the general discount is zero.
        var generalDiscount = (dispatch ? r.Net : r.Net / (1 - input.GeneralDiscount / 100m)) - r.Net;
        // Each item discount applies to what the previous ones left: a gross of 100 with two 10%
        // rates gives discounts of 10 and then 9, leaving 81.
        var itemDiscounts = new decimal[6]; var m = r.Gross; for (var i = 0; i < 6; i++) { itemDiscounts[i] = m * line.Discounts[i] / 100m; m -= itemDiscounts[i]; }
        var extraTax = InvoiceExtraTaxRules.Amount(input, line, r.Net);
        var tax = r.Tax;
        // The withheld share of tax is Pay/Denominator, so 5/10 withholds half; a missing or zero
        // denominator withholds nothing.
        var withholding = line.Extra is { WithholdingDenominator: > 0 } extra ? tax * extra.WithholdingPay / extra.WithholdingDenominator : 0m;
        tax -= withholding;
        // The Net slot carries net plus the signed extra tax, and Total keeps the entered amount
        // unchanged. The foreign price divides by the line rate, falls back to the document rate,
        // and uses a rate of 1 when neither is set.
        return new InvoiceLineAmounts(r.Gross, r.Gross - r.Net, generalDiscount, r.Net + InvoiceExtraTaxRules.SignedAmount(line, extraTax), tax, line.EnteredTotal!.Value, r.Price, itemDiscounts, withholding, extraTax) { ForeignUnitPriceText = (r.Price / (line.Currency ?? input.Currency ?? new(1, 1m)).Rate).ToString(CultureInfo.InvariantCulture) };
    }
    static InvoiceAmounts CalculateCore(InvoiceEditInput input, bool dispatch)
    {
        // GeneralDiscount must lie between 0 and 100 inclusive, and the line count between 1 and
        // 99999.
        if (input.Kind is not ("sales" or "purchases") || !InvoiceDocumentTypes.Editable(input.Type) || input.Id < 0 || input.Lines == null || input.Lines.Length < 1 || input.Lines.Length > 99999 || input.GeneralDiscount < 0 || input.GeneralDiscount > 100)
            throw new ArgumentException("Standart fatura türünü ve 1–99.999 kalem aralığını kontrol edin.");
        if (input.Number == null || input.Number.Length > 100 || input.Description?.Length > 2000 || input.PrivateDescription?.Length > 2000 || input.DocumentNumber?.Length > 100 || input.SpecialCode?.Length > 100 || input.AuthorizationCode?.Length > 100 || input.Department?.Length > 100)
            throw new ArgumentException("Fatura alanları geçersiz veya çok uzun.");
        InvoiceCurrencyRules.Validate(input.Currency ?? new(1, 1m));
        var amounts = new List<InvoiceLineAmounts>();
        foreach (var l in input.Lines)
        {
            // Discounts must have exactly six entries, one for each cascade step used below.
            if (l == null || l.Id < 0 || l.MaterialId <= 0 || l.Quantity <= 0 || l.Price < 0 || l.Vat is < 0 or > 100 || l.Discounts == null || l.Discounts.Length != 6 || l.Discounts.Any(d => d > 100) || l.Unit == null || l.Unit.Length > 50 || l.Description?.Length > 1000)
                throw new ArgumentException("Kalem miktarını, fiyatını, KDV ve altı iskonto oranını kontrol edin.");
            // Serial ids must be positive and must not repeat.
            var serials = l.SerialIds; if (serials != null && (serials.Any(id => id <= 0) || serials.Distinct().Count() != serials.Length)) throw new ArgumentException("Seri/varyant seçimi geçersiz."); if (l.VariantId < 0 || l.VariantBarcode?.Length > 100) throw new ArgumentException("Seri/varyant seçimi geçersiz.");
            InvoiceCurrencyRules.Validate(l.Currency ?? input.Currency ?? new(1, 1m));
            DocumentLotRules.Validate(l.Lot);
            InvoiceLineExtraRules.Validate(l.Extra);
            InvoiceLineMeasurements.Validate(l.Extra?.Measurements, "Fatura");
            if (l.EnteredTotal is not null) amounts.Add(ReverseLine(input, l, dispatch));
            else
            {
            // A VAT-included price is reduced to its net unit price: 118 at 18% VAT gives 100.
            var unit = input.VatIncluded ? l.Price / (1 + l.Vat / 100m) : l.Price;
            var gross = l.Quantity * unit;
            var remaining = gross;
            var itemDiscounts = new decimal[6];
            for (var i = 0; i < 6; i++) { itemDiscounts[i] = remaining * l.Discounts[i] / 100m; remaining -= itemDiscounts[i]; }
            // The general discount is taken from the amount left after all six item discounts.
            var generalDiscount = remaining * input.GeneralDiscount / 100m;
            remaining -= generalDiscount;
            var extraTax = InvoiceExtraTaxRules.Amount(input, l, remaining);
            // VAT is charged on the net amount, plus VAT on the extra tax at the extra tax's own
            // rate.
            var tax = remaining * l.Vat / 100m + extraTax * (l.ExtraTax?.VatRate ?? 0m) / 100m;
            var withholding = l.Extra is { WithholdingDenominator: > 0 } extra ? tax * (extra.WithholdingPay / extra.WithholdingDenominator) : 0m;
            tax -= withholding;
            // Unlike the reverse path, Net here excludes the extra tax, and Total is net + tax +
            // signed extra tax.
            amounts.Add(new(gross, gross - remaining, generalDiscount, remaining, tax, remaining + tax + InvoiceExtraTaxRules.SignedAmount(l, extraTax), unit, itemDiscounts, withholding, extraTax)
            { ForeignUnitPriceText = (unit / (l.Currency ?? input.Currency ?? new(1, 1m)).Rate).ToString(CultureInfo.InvariantCulture) });
            }
        }
        // Lines and amounts are paired by index, which holds because the loop adds exactly one
        // amount per line, in line order. Rounding is applied to each group's sum, not to each
        // line.
        var vatGroups = input.Lines.Select((line, index) => new { line.Vat, Amount = amounts[index] }).GroupBy(x => x.Vat).OrderBy(g => g.Key).Select(g => new InvoiceVatBreakdown(g.Key, RoundMoney(g.Sum(x => x.Amount.Net)), RoundMoney(g.Sum(x => x.Amount.Tax)))).ToArray();
        // Discount covers both kinds, so subtracting the general part leaves item discounts only.
        // Extra tax is split into stopaj and non-stopaj totals.
        return new(amounts.ToArray(), RoundMoney(amounts.Sum(a => a.Gross)), RoundMoney(amounts.Sum(a => a.Discount - a.GeneralDiscount)), RoundMoney(amounts.Sum(a => a.GeneralDiscount)), RoundMoney(amounts.Sum(a => a.Net)), RoundMoney(amounts.Sum(a => a.Tax)), RoundMoney(amounts.Sum(a => a.Total)), vatGroups, RoundMoney(amounts.Sum(a => a.Withholding)), RoundMoney(amounts.Where((a, i) => input.Lines[i].ExtraTax?.Stopaj != true).Sum(a => a.ExtraTax)), null, null, RoundMoney(amounts.Where((a, i) => input.Lines[i].ExtraTax?.Stopaj == true).Sum(a => a.ExtraTax)));
    }
    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and −2.345 becomes −2.35.
    /// </summary>
    internal static decimal RoundMoney(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
public sealed record InvoiceEditAcknowledgements(bool Sent = false, bool Archived = false, bool Controlled = false);
public sealed record InvoiceEditWarning(string Key, string Message);
public static class InvoiceEditPolicy
{
    public static IReadOnlyList<InvoiceEditWarning> Warnings(bool sent, bool archived, bool controlled)
    {
        var result = new List<InvoiceEditWarning>();
        if (sent) result.Add(new("sent", "Fatura GİB'e gönderilmiş. Değiştirilsin mi?"));
        if (archived) result.Add(new("archived", "Fatura arşivlenmiş. Değiştirilsin mi?"));
        if (controlled) result.Add(new("controlled", "Fatura kontrol edilmiş. Değiştirilsin mi?"));
        return result;
    }
    public static void Demand(bool sent, bool installments, bool archived, bool controlled, InvoiceEditAcknowledgements acknowledged)
    {
        DemandInstallments(installments);
        // Every flag that is set needs its matching acknowledgement, and a null acknowledgements
        // object fails any set flag. The installment check runs first, so its error takes
        // precedence.
        if (sent && acknowledged?.Sent != true || archived && acknowledged?.Archived != true || controlled && acknowledged?.Controlled != true)
            throw new ArgumentException("Belgenin gönderim, arşiv veya kontrol uyarılarını onaylayıp yeniden deneyin.");
    }
    public static void DemandInstallments(bool installments)
    { if (installments) throw new ArgumentException("Belge taksitlendirilmiş. Düzenlemek için taksitleri iptal edin."); }
}
