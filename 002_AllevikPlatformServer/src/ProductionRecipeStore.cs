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
    internal static bool B(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is { } v and not DBNull && Convert.ToBoolean(v, CultureInfo.InvariantCulture);
}
