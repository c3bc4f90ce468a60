namespace Allevik.Platform.Application;

/// <summary>
/// Currency of a document or line: Type is DovizTuru (1 or less is the local currency) and Rate
/// its exchange rate.
/// </summary>
public sealed record InvoiceCurrency(int Type, decimal Rate);

public static class InvoiceCurrencyRules
{
    /// <summary>
    /// The local currency must carry rate 1; a foreign one needs a positive rate.
    /// </summary>
    public static void Validate(InvoiceCurrency currency)
    {
        if (currency is null || currency.Type < 0) throw new ArgumentException("Döviz türü geçersiz.");
        if (currency.Type <= 1 && currency.Rate != 1) throw new ArgumentException("Yerel para kuru 1 olmalıdır.");
        if (currency.Type > 1 && currency.Rate <= 0) throw new ArgumentException("Döviz kuru sıfırdan büyük olmalıdır.");
    }
}
