namespace Allevik.Platform.Application;

/// <summary>Rules the mobile order approval screen uses on stored order lines.</summary>
public static class MobileOrderControlRules
{
    /// <summary>
    /// The rate for one discount slot (1-6) that brings the line's net to the target, the other
    /// five chained discounts kept. The base before the slot comes from the stored net, or from
    /// quantity × unit price when the slot already takes everything; a VAT-included target is
    /// taken back to net first. A target the slot can't reach (rate outside 0-100) is refused.
    /// </summary>
    public static decimal Discount(decimal quantity, decimal net, decimal unitPrice, decimal target, bool vatIncluded,
        decimal vatRate, decimal[] discounts, int slot)
    {
        if (slot is < 1 or > 6 || discounts is not { Length: 6 }) throw new ArgumentException("İskonto sırası geçersiz.");
        if (target < 0) throw new ArgumentException("Hedef tutar geçersiz.");
        var wanted = vatIncluded ? target / (1 + vatRate / 100m) : target;
        var own = discounts[slot - 1];
        var baseAmount = own < 100m
            ? net / (1 - own / 100m)
            : discounts.Where((_, i) => i != slot - 1).Aggregate(quantity * unitPrice, (amount, d) => amount * (1 - d / 100m));
        if (baseAmount <= 0) throw new ArgumentException("Satır tutarı sıfır; iskonto hesaplanamaz.");
        var rate = Math.Round((1 - wanted / baseAmount) * 100m, 6);
        if (rate is < 0 or > 100) throw new ArgumentException("Hedef tutara bu iskontoyla ulaşılamaz.");
        return rate;
    }
}
