namespace Allevik.Platform.Server;

internal sealed partial class BankLiveStore
{
    /// <summary>
    /// A date or time column as a value, null when it is empty or of another type, so two rows
    /// compare by value.
    /// </summary>
    static DateTime? DV(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) as DateTime?;

    /// <summary>
    /// The most recently refreshed directory row (GuncellemeTarihi, then the highest Id); null when
    /// there is none.
    /// </summary>
    static Dictionary<string, object>? Newest(IEnumerable<Dictionary<string, object>> rows) =>
        rows.OrderByDescending(r => r.GetValueOrDefault("GuncellemeTarihi") as DateTime? ?? DateTime.MinValue).ThenByDescending(r => Convert.ToInt32(r.GetValueOrDefault("Id") ?? 0)).FirstOrDefault();
}
