using System;
using System.Collections.Generic;
using System.Linq;

namespace Allevik.Platform.Application;

public static class MaterialVoucherRules
{
    /// <summary>
    /// Keeps the price of the base quantity when the unit changes: 12 per unit of factor 6 gives
    /// 24 for factor 12. A previous factor of 0 leaves the price as it is.
    /// </summary>
    public static decimal UnitPriceAfterChange(decimal price, decimal previousFactor, decimal factor) =>
        previousFactor == 0 ? price : price / previousFactor * factor;

    /// <summary>The lines' sum rounded half away from zero to the company's total decimals.</summary>
    public static decimal HeaderTotal(IEnumerable<decimal> amounts, int decimals) =>
        Math.Round(amounts.Sum(), Math.Clamp(decimals, 0, 28), MidpointRounding.AwayFromZero);
}
