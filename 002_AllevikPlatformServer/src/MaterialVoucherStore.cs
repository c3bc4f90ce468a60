namespace Allevik.Platform.Server;

/// <summary>
/// Row readers shared by the material voucher stores: a missing or null value counts as 0, "" or
/// false.
/// </summary>
internal sealed class MaterialVoucherStore
{
    internal static int I(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    internal static string S(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
    internal static bool B(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is true;
}
