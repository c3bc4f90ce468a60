using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The amounts of an order draft: each line at its own currency (else the draft's, else local at
/// rate 1), summed like a quote.
/// </summary>
internal static class OrderCalculations
{
    internal static OrderAmounts Calculate(OrderDraft draft)
    {
        var currency = draft.Currency ?? new InvoiceCurrency(1, 1m);
        try
        {
            var lines = draft.Lines.Select(line => ErpLineAmounts.Calculate(line, draft.VatIncluded, line.Currency ?? currency)).ToArray();
            return QuoteEditorRules.Summarize(currency, lines);
        }
        catch (OverflowException exception)
        {
            throw new ArgumentException("Sipariş hesabı desteklenen sayısal aralığı aşıyor. Miktar, fiyat ve oranları kontrol edin.", exception);
        }
    }
}

/// <summary>
/// The draft commands that need no card: "clear-discounts" empties every discount,
/// "local-prices" turns currency prices into local ones at their rate, "round-prices" rounds unit
/// prices to kuruş.
/// </summary>
internal static class OrderCommandRules
{
    internal static OrderDraft Apply(OrderCommandInput input)
    {
        var draft = input.Draft;
        var currency = draft.Currency ?? new InvoiceCurrency(1, 1m);
        Func<OrderLineInput, OrderLineInput> change = input.Action switch
        {
            "clear-discounts" => line => line with { Discounts = new decimal[line.Discounts.Length] },
            "local-prices" => line => line.PriceMode != "currency" ? line : line with
            {
                PriceMode = "local", Price = (line.ForeignPrice ?? 0m) * (line.Currency ?? currency).Rate, ForeignPrice = null
            },
            "round-prices" => line => line with { Price = Math.Round(line.Price, 2, MidpointRounding.AwayFromZero) },
            _ => throw new ArgumentException("Sipariş komutu geçersiz.")
        };
        return draft with { Lines = draft.Lines.Select(change).ToArray() };
    }
}
