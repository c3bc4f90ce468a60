/*
 * Computes tax as net times a percentage rate, rounded to four decimals with midpoints away from
 * zero.
 */
namespace Allevik.Platform.Application;
public static class NostalgicValuationRules
{
    public static decimal Tax(decimal net, decimal rate) => decimal.Round(net * rate / 100M, 4, MidpointRounding.AwayFromZero);
}
