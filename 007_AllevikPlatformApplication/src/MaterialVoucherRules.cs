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

    /// <summary>
    /// The stock direction of a document type: types 1–5 and 11–13 bring stock in (+1), every
    /// other type takes it out (−1). Dispatch types carry their dispatch title.
    /// </summary>
    public static MaterialVoucherMode Mode(int type) =>
        type is < 1 or > 99 ? throw new ArgumentException("Malzeme fişi türü geçersiz.")
        : new(type, type is 11 or 12 or 13 or 15 or 16 or 17 or 18 or 19 ? DispatchDocumentTypes.Label(type) : "Malzeme Fişi",
            type is >= 1 and <= 5 or >= 11 and <= 13 ? 1 : -1);
}
