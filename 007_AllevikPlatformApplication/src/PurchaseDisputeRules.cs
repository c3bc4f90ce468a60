/*
 * Applies purchase-invoice dispute rules: tolerance checks, per-line difference records and the
 * overall payment-block decision with its user message. Order builds lines matched to order data
 * and Previous builds lines checked against an earlier purchase price. Decide folds those lines
 * into one status, and Message must be given the same lines and manual flag to choose matching
 * text. Every comparison treats absolute amounts up to Epsilon as zero.
 */
namespace Allevik.Platform.Application;

public static class PurchaseDisputeRules
{
    public const decimal Epsilon = .01m;

    /// <summary>
    /// Null or any code outside 0 to 3 falls through to the not-checked label.
    /// </summary>
    public static string Status(int? value)
        => value switch
        {
            0 => "Uygun",
            1 => "Ödeme blokeli",
            2 => "Serbest bırakıldı",
            3 => "Kontrol dışı",
            _ => "Kontrol edilmedi"
        };

    /// <summary>
    /// A zero quantity returns the given price instead of dividing, so net 100 over quantity 4
    /// gives 25 but quantity 0 gives price.
    /// </summary>
    public static decimal NetPrice(decimal net, decimal quantity, decimal price)
        => quantity == 0 ? price : net / quantity;

    /// <summary>
    /// Warehouse, expense and foreign amounts are added and income is subtracted before dividing by
    /// quantity.
    /// </summary>
    public static decimal CostPrice(
        decimal net,
        decimal quantity,
        decimal price,
        decimal warehouse,
        decimal expense,
        decimal foreign,
        decimal income) => NetPrice(net + warehouse + expense + foreign - income, quantity, price);

    /// <summary>
    /// Returns true when the difference passes the tolerance. In percent mode (ToleranceType 1), a
    /// non-positive Percent or a near-zero basis counts as exceeded. Otherwise 15 against basis 100
    /// with Percent 10 is 15%, so it is exceeded. In amount mode, a non-positive Amount means any
    /// difference above Epsilon is exceeded.
    /// </summary>
    public static bool Exceeded(decimal difference, decimal basis, PurchaseDisputeOptions options)
    {
        var amount = Math.Abs(difference);
        if (amount <= Epsilon)
            return false;
        if (options.ToleranceType == 1)
            return options.Percent <= 0 ||
                   Math.Abs(basis) <= Epsilon ||
                   amount / Math.Abs(basis) * 100 > options.Percent;
        return options.Amount <= 0 || amount > options.Amount;
    }

    /// <summary>
    /// A snapshot value is added to other. Without one, a previous value wins if it is larger. With
    /// neither, linked lines add quantity.
    /// </summary>
    public static decimal Accepted(decimal other, decimal? snapshot, decimal? previous, bool linked, decimal quantity)
        => snapshot is null
            ? previous is null
                ? linked ? other + quantity : other
                : Math.Max((decimal)previous, other)
            : other + (decimal)snapshot;

    public static PurchaseDisputeLine Order(
        int id,
        int order,
        int? dispatch,
        int? material,
        bool stock,
        decimal ordered,
        decimal quantity,
        decimal reference,
        decimal price,
        decimal accepted,
        PurchaseDisputeOptions options)
    {
        // Only stock lines measure invoiced quantity above accepted quantity, and a shortfall is
        // clamped to zero. For quantity 12, accepted 10 and reference 5, diff is 2 and
        // quantityDiff is 10.
        var diff = stock ? Math.Max(0, quantity - accepted) : 0m;
        var quantityDiff = diff * reference;
        var priceDiff = price - reference;
        // The tolerance basis uses the ordered quantity, or the invoiced quantity when nothing was
        // ordered. With ordered 10 the basis is 50, so 10 is 20% and exceeds a 10% tolerance.
        var total = reference * (ordered == 0 ? quantity : ordered);
        var qty = stock && quantityDiff > Epsilon && Exceeded(quantityDiff, total, options);
        // Only a price rise can exceed tolerance. A price drop can still produce code 2 through
        // the fallback below.
        var products = priceDiff * quantity > Epsilon && Exceeded(priceDiff * quantity, total, options);
        // Codes are 1 for quantity, 2 for price and 3 for both. When neither exceeds tolerance,
        // the raw differences above Epsilon still pick the code.
        var result = (short)(qty && products
            ? 3
            : qty
                ? 1
                : products
                    ? 2
                    : diff > Epsilon && Math.Abs(priceDiff) > Epsilon
                        ? 3
                        : diff > Epsilon
                            ? 1
                            : Math.Abs(priceDiff) > Epsilon ? 2 : 0);
        return new(id, order, dispatch, material, ordered, stock ? accepted : null, quantity, reference, price, stock ? diff : null, quantityDiff, priceDiff * quantity, result, qty || products);
    }

    public static PurchaseDisputeLine Previous(
        int id,
        int? material,
        decimal quantity,
        decimal reference,
        decimal price,
        PurchaseDisputeOptions options)
    {
        // Without a usable previous price, the price-change amount is zero and the line can never
        // block.
        var qtyDiff = reference > Epsilon ? (price - reference) * quantity : 0m;
        var blocked = reference > Epsilon &&
                      qtyDiff > Epsilon &&
                      Exceeded(qtyDiff, reference * (quantity == 0 ? 1 : quantity), options);
        return new(
            id,
            null,
            null,
            material,
            null,
            null,
            quantity,
            reference,
            price,
            null,
            0,
            qtyDiff,
            (short)(blocked || Math.Abs(reference > Epsilon ? price - reference : 0m) > Epsilon ? 2 : 0),
            blocked);
    }

    /// <summary>
    /// Sums all line differences and checks whether any line exceeded tolerance.
    /// </summary>
    public static PurchaseDisputeDecision Decide(
        IReadOnlyList<PurchaseDisputeLine> lines,
        int? previous,
        bool previousBlocked,
        decimal oldQuantity,
        decimal oldPrice,
        bool manual)
    {
        var quantity = lines.Sum(l => l.QuantityDifference);
        var price = lines.Sum(l => l.PriceDifference);
        var exceeded = lines.Any(l => l.Exceeded);
        // Status 2 from the previous check is kept only when the totals have not changed beyond
        // Epsilon.
        var same = previous == 2 &&
                   Math.Abs(oldQuantity - quantity) <= Epsilon &&
                   Math.Abs(oldPrice - price) <= Epsilon;
        var status = (short)(lines.Count == 0
            ? 3
            : exceeded && same
                ? 2
                : exceeded
                    ? 1
                    : 0);
        // A manual block holds while no line exceeds tolerance, even when there are no lines at
        // all.
        if (manual && !exceeded)
            status = 1;
        var blocked = status == 1;
        return new(
            status,
            blocked,
            quantity,
            price,
            blocked ? previous == 2 ? "YenidenBlok" : "Blok" : "Kontrol");
    }

    public static string Message(
        PurchaseDisputeDecision result,
        IReadOnlyList<PurchaseDisputeLine> lines,
        bool manual,
        bool cash)
    {
        // Turkish formatting, so 1234.5 prints as "1.234,50".
        var culture = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        var detail = "Miktar farkı " + result.QuantityDifference.ToString("N2", culture) +
                     "  Fiyat farkı " + result.PriceDifference.ToString("N2", culture) + ".";
        // This check runs first, so a manual block overrides the empty-lines and status texts
        // below.
        if (manual && !lines.Any(l => l.Exceeded))
            return "Manuel bloke duruyor. Otomatik fark toleransı aşmıyor. " + detail +
                   " Açmak için açıklama yazıp Serbest'e basın.";
        // A line without an order detail id comes from Previous.
        if (result.Blocked && lines.Any(l => !l.OrderDetailId.HasValue && l.Exceeded))
            return "Ödeme blokeli. Sipariş ve irsaliye yok. Yeni birim önceki alımdan yüksek ve tolerans aşıldı. " + detail;
        if (result.Blocked)
            return "Ödeme blokeli. Fatura miktarı kabulden fazla ya da birim fiyat siparişten yüksek ve tolerans aşıldı. " + detail +
                   (cash ? " Peşin ödeme bu blokla geri alınmaz." : "");
        if (lines.Count == 0)
            return "Sipariş satırı yok. Otomatik kontrol yapılmadı. Ödeme açık. Durdurmak için açıklama yazıp Bloke'ye basın.";
        if (result.Status == 2)
            return "Fark değişmedi. Serbest bırakma duruyor. Ödeme açık. " + detail;
        return "Fark tolerans içinde. Ödeme açık. " + detail;
    }
}
