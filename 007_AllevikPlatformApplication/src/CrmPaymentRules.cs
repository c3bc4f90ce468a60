using System;
using System.Globalization;

namespace Allevik.Platform.Application;

public static class CrmPaymentRules
{
    /// <summary>
    /// The link amount from invariant text ("1250.5"): above zero, at most two decimals and within
    /// the money column's range.
    /// </summary>
    public static decimal Amount(string? text)
    {
        if (!decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount <= 0 || amount != Math.Round(amount, 2) || amount > 999_999_999_999m)
            throw new CardRuleException("Ödeme linki tutarı geçersiz.", 400);
        return amount;
    }
}
