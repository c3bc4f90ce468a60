namespace Allevik.Platform.Server;

/// <summary>
/// Versions of card records read for an edit: a save carries the version it was opened with and is
/// refused when the stored record no longer gives the same one.
/// </summary>
internal static class CashCardStore
{
    internal static string Version(object value) => AccountingVoucherStore.Version(value);

    internal static string Version(Dictionary<string, object?> values) => AccountingVoucherStore.Version(values);
}
