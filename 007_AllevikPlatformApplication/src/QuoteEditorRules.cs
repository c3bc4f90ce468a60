/*
 * Checks a quote form before it is saved and turns its lines into amounts and totals. Validate
 * must accept the input before Calculate runs, since Calculate reads Lines, each Value and the
 * discount arrays without checking them. Calculate prices each line through CalculateLineDetails
 * and then adds the lines up in Summarize. A line with an empty AmountEntry is passed to
 * ErpLineAmounts. A line with "gross" or "total" is worked back from the entered amount, in double
 * arithmetic, to a unit price. The Printing profile keeps the converted total at full precision,
 * while other profiles pass it through QuoteContractRules.Money.
 */
namespace Allevik.Platform.Application;

/// <summary>Kayıt öncesi qERP teklif kurallarını uygular ve ürün satır tutarlarını hesaplar.</summary>
public static class QuoteEditorRules
{
    /// <summary>Web formundan gelen teklif başlık, satır ve döviz seçimini doğrular.</summary>
    /// <exception cref="ArgumentException">Alan, kalem veya kur geçersiz ya da eksikse fırlatılır.</exception>
    public static void Validate(QuoteEditorInput input, bool saving)
    {
        // The returned mode is discarded, so the call acts only as a check on Kind and runs before
        // any other check.
        _ = QuoteMode.Get(input.Kind);
        InvoiceCurrencyRules.Validate(input.Currency);
        // An edit (Id > 0) and a copy (CopyFromId > 0) cannot be combined, and each needs its own
        // version string. The year must fall in 1900..9998. WarehouseId must be positive, while
        // customer, salesperson and shipping branch may be 0. Status may only be 0 or 1.
        if (input.Id < 0 ||
            input.CopyFromId < 0 ||
            input.Id > 0 && input.CopyFromId > 0 ||
            input.Id > 0 && string.IsNullOrEmpty(input.Version) ||
            input.CopyFromId > 0 && string.IsNullOrEmpty(input.CopyVersion) ||
            string.IsNullOrEmpty(input.Scope) ||
            input.CustomerId < 0 ||
            input.Date.Year < 1900 ||
            input.Date.Year >= 9999 ||
            string.IsNullOrWhiteSpace(input.Department) ||
            input.WarehouseId <= 0 ||
            input.SalespersonId < 0 ||
            input.ShippingBranchId < 0 ||
            input.Status is < 0 or > 1)
            throw new ArgumentException("Teklif başlık/kapsam alanları veya kayıt sürümü geçersiz.");
        // A preview (saving false) skips this check, so only a save needs the request id and the
        // document number.
        if (saving && (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.Number)))
            throw new ArgumentException("Fiş numarası ve kayıt isteği gereklidir.");
        // Every mode except "manual" needs a template. For example, "standard" with
        // NumberTemplateId 0 is rejected.
        if (input.NumberingMode is not ("manual" or "standard" or "dynamic") ||
            input.NumberingMode != "manual" && input.NumberTemplateId <= 0)
            throw new ArgumentException("Teklif numara şablonu geçersiz.");
        if (input.Lines is null || input.Lines.Length > 99999) throw new ArgumentException("Tek istekte en fazla 99.999 teklif kalemi desteklenir.");
        // These four fields may be empty but not null, and each may hold at most 100 characters.
        foreach (var text in new[] { input.Number, input.DocumentNumber, input.SpecialCode, input.AuthorizationCode })
            if (text is null || text.Length > 100) throw new ArgumentException("Teklif kod alanı geçersiz veya çok uzun.");
        if (input.Description is null || input.PrivateDescription is null ||
            input.Description.Length > 4000 || input.PrivateDescription.Length > 4000)
            throw new ArgumentException("Teklif açıklaması geçersiz.");
        // This runs before the loop so that the loop can read row.Value without a null check.
        if (input.Lines.Any(l => l is null || l.Value is null))
            throw new ArgumentException("Teklif kalemi geçersiz.");
        foreach (var row in input.Lines)
        {
            // An empty AmountEntry means the price is entered directly. "gross" and "total" mean
            // an amount is entered and the price is worked back from it in CalculateLineDetails.
            var item = row.Value; if (row.AmountEntry is not ("" or "gross" or "total"))
                throw new ArgumentException("Teklif tutar giriş biçimi geçersiz.");
            // On a new quote (Id 0), every line Id must also be 0. There must be exactly six
            // discount slots, each at most 100. A null MaterialVersion fails because null?.Length
            // is not 64.
            if (item.Id < 0 || input.Id == 0 && item.Id != 0 ||
                item.MaterialId <= 0 || item.UnitSequence is < 1 or > 4 || item.UnitFactor <= 0 ||
                item.Unit is null || item.Discounts is null || item.Discounts.Length != 6 || item.Discounts.Any(d => d > 100) ||
                item.WithholdingPay < 0 || item.WithholdingDenominator < 0 || item.WithholdingPay > item.WithholdingDenominator ||
                item.MaterialVersion?.Length != 64 || item.Description is null || item.DetailDescription is null ||
                row.WarehouseId < 0 || row.SerialId < 0 || row.VariantId < 0 || row.WorkId < 0 || row.CopyLineId < 0 ||
                item.ProjectId < 0 || item.PaymentId < 0 || item.CostCenterId < 0)
                throw new ArgumentException("Teklif kalemi, birim, iskonto, tevkifat veya malzeme sürümü geçersiz.");
            // A line currency overrides the header currency, and Calculate uses the same fallback.
            var currency = item.Currency ?? input.Currency;
            if (currency.Type is <= 0 or > short.MaxValue || currency.Rate is <= 0 or > 100000000)
                throw new ArgumentException("Teklif satırı döviz türü ve pozitif kuru geçersiz.");
            InvoiceLineMeasurements.Validate(item.Measurements, "Teklif");
            if (item.PriceMode is not ("local" or "currency") || item.PriceMode == "currency" && item.ForeignPrice is null)
                throw new ArgumentException("Teklif fiyat modu geçersiz.");
        }
        // Only positive ids must be unique, so several new lines with Id 0 are allowed.
        if (input.Lines.Where(l => l.Value.Id > 0).GroupBy(l => l.Value.Id).Any(g => g.Count() > 1))
            throw new ArgumentException("Teklif kalem kimliği tekrarlı.");
    }

    /// <summary>Teklif satırında kullanılan ölçüden miktar hesabını açığa çıkarır.</summary>
    public static decimal MeasuredQuantity(IReadOnlyDictionary<string, decimal?> values,
        decimal density, int cuttingType, int conversion) =>
        InvoiceLineMeasurements.Quantity(values, density, cuttingType, conversion);

    /// <summary>Seçili KDV modu ve döviz kuruyla form satırlarını yazdırma/kaydetme için hesaplar.</summary>
    /// <exception cref="ArgumentException">Tutarlar satır formatına sığmayacak kadar büyükse fırlatılır.</exception>
    public static OrderAmounts Calculate(QuoteEditorInput input,
        bool vatIncluded,
        QuoteCalculationProfile profile = QuoteCalculationProfile.Standard)
    {
        // The try covers both the line step and the summary step. Any OverflowException from
        // decimal arithmetic or from a double-to-decimal cast comes back as an ArgumentException
        // that keeps the original as its inner exception.
        try
        {
            var amounts = input.Lines.Select(row =>
                    CalculateLine(row, vatIncluded, row.Value.Currency ?? input.Currency, profile))
                .ToArray();
            return Summarize(input.Currency, amounts, profile);
        }
        catch (OverflowException exception)
        {
            throw new ArgumentException("Teklif hesabı desteklenen sayısal aralığı aşıyor. Miktar, fiyat ve oranları kontrol edin.", exception);
        }
    }

    /// <summary>Satır tutarlarından ekrandaki ve yazdırmadaki anlık teklif toplamlarını üretir.</summary>
    public static OrderAmounts Summarize(InvoiceCurrency currency, OrderLineAmounts[] amounts,
        QuoteCalculationProfile profile = QuoteCalculationProfile.Standard)
    {
        // The last total is the sum converted by the header rate. For example, a total of 1000 at
        // rate 25 gives 40.
        if (!Enum.IsDefined(profile)) throw new ArgumentException("Teklif hesaplama profili geçersiz.");
        var total = amounts.Sum(a => a.Total);
        return new(amounts,
            amounts.Sum(a => a.Gross), amounts.Sum(a => a.Discount), amounts.Sum(a => a.Net),
            amounts.Sum(a => a.Tax), amounts.Sum(a => a.Withholding), total,
            profile == QuoteCalculationProfile.Printing ? total / currency.Rate : QuoteContractRules.Money(total / currency.Rate));
    }

    /// <summary>Bir teklif kalemini fiyat, isk. ve KDV dahil/haricine göre satır tutarına çevirir.</summary>
    public static OrderLineAmounts CalculateLine(QuoteEditorLine row, bool vatIncluded, InvoiceCurrency currency, QuoteCalculationProfile profile = QuoteCalculationProfile.Standard) =>
        CalculateLineDetails(row, vatIncluded, currency, profile).Amounts;

    /// <summary>Satır tutarını, saklanmayan yuvarlanmamış birim fiyatıyla birlikte hesaplar.</summary>
    public static (OrderLineAmounts Amounts, decimal SourceUnitPrice) CalculateLineDetails(
        QuoteEditorLine row, bool vatIncluded, InvoiceCurrency currency, QuoteCalculationProfile profile = QuoteCalculationProfile.Standard)
    {
        // This check is repeated here because the method can be called directly, not only through
        // Calculate.
        if (!Enum.IsDefined(profile)) throw new ArgumentException("Teklif hesaplama profili geçersiz.");
        var item = row.Value;
        if (row.AmountEntry == "")
        {
            var direct = ErpLineAmounts.Calculate(item, vatIncluded, currency,
                profile == QuoteCalculationProfile.Printing);
            // The second value is the unit price from ErpLineAmounts when the price is in
            // currency, and item.Price otherwise.
            return (direct, item.PriceMode == "currency" ? direct.UnitPrice : item.Price);
        }
        // A zero quantity is stopped here because the unit price below divides by Quantity.
        if (item.Quantity == 0) throw new CardRuleException("Tutar üzerinden fiyat hesaplamak için miktar sıfırdan farklı olmalıdır.", 400, null);
        // In this method, discount holds the tax amount, and gross - net gives the discount
        // amount.
        double gross, net, discount;
        var amount = (double)row.EnteredAmount;
        if (row.AmountEntry == "gross")
        {
            // Discounts compound. For example, 100 with discounts of 10 and 5 gives 90 and then
            // 85.5, and 20% VAT then adds 17.1 for an amount of 102.6.
            gross = amount; net = gross;
            foreach (var percent in item.Discounts) net -= net / 100d * Convert.ToDouble(percent);
            net = Math.Max(0, net);
            discount = net / 100d * Convert.ToDouble(item.Vat);
            amount = net + discount;
        }
        else
        {
            // The entered total includes VAT, so the tax is amount - amount*100/(100+Vat). For
            // example, 120 at 20% gives a tax of 20 and a net of 100.
            discount = amount - amount / (100d + Convert.ToDouble(item.Vat)) * 100d;
            net = amount - discount;
            gross = net;
            // The discounts are undone in reverse order. For example, a net of 85.5 with discounts
            // [10, 5] becomes 90 after removing the 5 and then 100 after removing the 10. A
            // discount of 100 would divide by zero.
            foreach (var percent in item.Discounts.Reverse())
            {
                if (percent == 100) throw new CardRuleException("%100 iskonto ile genel tutardan fiyat hesaplanamaz.", 400, null);
                gross += gross * 100d / (100d - Convert.ToDouble(percent)) - gross;
            } amount = Convert.ToDouble(row.EnteredAmount);
        }
        // Withholding takes the share Pay/Denominator of the tax. For example, a tax of 17.1 with
        // 2/10 gives 3.42 withheld, which leaves 13.68.
        var withholding = discount > 0 && item.WithholdingPay != 0 && item.WithholdingDenominator != 0
            ? discount / Convert.ToDouble(item.WithholdingDenominator) * Convert.ToDouble(item.WithholdingPay) : 0;
        discount -= withholding;
        // Only in "gross" mode is the amount rebuilt from the reduced tax (85.5 + 13.68 = 99.18).
        // In "total" mode the entered amount is kept.
        if (row.AmountEntry == "gross") amount = net + discount;
        var price = gross / Convert.ToDouble(item.Quantity);
        // With vatIncluded, the unit price has the full VAT added to it before any withholding.
        var unit = price + (vatIncluded ? price / 100d * Convert.ToDouble(item.Vat) : 0);
        var rate = Convert.ToDouble(currency.Rate);
        // This catches a non-finite result, such as one from a tiny quantity, before the decimal
        // casts would throw.
        if (!double.IsFinite(price) || !double.IsFinite(amount))
            throw new CardRuleException("Tutar hesabı sonlu bir fiyat üretmedi. Miktar ve oranları kontrol edin.", 400, null);
        // Only the last two values are divided by the currency rate, and both are 0 when the
        // amount is 0. The second tuple item is the unit price before conversion.
        return (new OrderLineAmounts(
            (decimal)gross, (decimal)(gross - net), (decimal)net, (decimal)discount, (decimal)withholding, (decimal)amount,
            (decimal)price, amount == 0 ? 0 : (decimal)(unit / rate), amount == 0 ? 0 : (decimal)(amount / rate)), (decimal)unit);
    }
}
