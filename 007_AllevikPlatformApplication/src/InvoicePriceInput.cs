namespace Allevik.Platform.Application;

/// <summary>Fatura fiyat girdisi: KDV dahil fiyatı KDV hariç nete çevirir.</summary>
public static class InvoicePriceInput
{
    /// <summary>Fatura türüne göre fiyatların KDV dahil girilip girilmediği.</summary>
    public static bool Included(int type, bool sales, bool purchases)
    {
        // Types 3 and 7–9 follow the sales setting, and 1, 4 and 6 follow purchases. Every other
        // type is never VAT-included.
        return type is 3 or >= 7 and <= 9
               ? sales
               : (type is 1 or 4 or 6 && purchases);
    }

    /// <summary>Fiyatın görüntülenmesi; KDV dahil değilse net kalır.</summary>
    public static decimal Display(decimal net, decimal vat, bool included)
    {
        // For example, net 100 at VAT 20 shows 120.
        try { return included ? net * (1 + vat / 100) : net; }
        catch (OverflowException) { throw new ArgumentException("KDV dahil fiyat sayısal sınırı aşıyor."); }
    }

    /// <summary>
    /// Girdiyi KDV hariç görünüme çevirir; satır birim fiyatları hesaplanan net birim fiyatla değiştirilir.
    /// </summary>
    public static InvoiceEditInput WithoutVat(InvoiceEditInput input)
    {
        // Recalculation happens only when prices are VAT-included or some line has an entered
        // total. amounts.Lines is indexed in step with input.Lines.
        if (input.VatIncluded || input.Lines.Any(l => l.EnteredTotal is not null))
        {
            var amounts = InvoiceCalculations.Calculate(input);
            return input with { VatIncluded = false, Lines = [.. input.Lines.Select((line, index) => line with { Price = amounts.Lines[index].UnitPrice })] };
        }
        return input;
    }
}
