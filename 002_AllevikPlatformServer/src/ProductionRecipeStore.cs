using System.Globalization;

namespace Allevik.Platform.Server;

/// <summary>
/// Column readers shared by the product tree and production stores. A missing, null or DBNull
/// column reads as 0, false or empty text; values convert with invariant culture.
/// </summary>
internal static class ProductionRecipeStore
{
    internal static int I(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is { } v and not DBNull ? Convert.ToInt32(v, CultureInfo.InvariantCulture) : 0;
    internal static decimal N(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is { } v and not DBNull ? Convert.ToDecimal(v, CultureInfo.InvariantCulture) : 0m;
    internal static string S(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is { } v and not DBNull ? Convert.ToString(v, CultureInfo.InvariantCulture) ?? "" : "";
    /// <summary>
    /// Blanks the cost and price columns of a tree or production row for users without price
    /// rights.
    /// </summary>
    internal static void HidePrices(Dictionary<string, object?> r)
    {
        foreach (var k in r.Keys.Where(k => k is "GuncelBrmMaliyeti" or "GuncelBrmMaliyetiUsd" or "GuncelBrmMaliyetiEur" or "MalzemeMaliyeti" or "OperasyonMaliyeti"
            or "HizmetFiyat" or "HizmetTutar" or "BirimFiyati" or "BirimFiyatiUsd" or "BirimFiyatiEur" or "BrmMaliyet" or "ToplamTutar" or "HammaddeTutari" or "IscilikTutari").ToArray())
            r[k] = null;
    }
    internal static bool B(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is { } v and not DBNull && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
}
