namespace Allevik.Platform.Application;

/// <summary>
/// Amount arithmetic of related (special) account closing.
/// </summary>
public static class SpecialAccountClosingRules
{
    /// <summary>
    /// What is still open on a side: the tracked open amount, never below zero nor above the
    /// side's own amount.
    /// </summary>
    public static decimal Open(decimal special, decimal amount) => Math.Max(0, Math.Min(special, amount));

    /// <summary>
    /// A pair closes as much as both sides still have open.
    /// </summary>
    public static decimal Allocate(decimal debitOpen, decimal creditOpen) => Math.Min(debitOpen, creditOpen);

    /// <summary>
    /// The linked amount in the credit's currency, to kuruş; null without a positive rate.
    /// </summary>
    public static decimal? ForeignAmount(decimal amount, decimal? rate) =>
        rate is > 0 ? decimal.Round(amount / rate.Value, 2, MidpointRounding.AwayFromZero) : null;
}
