namespace Allevik.Platform.Application;

public static class AccountingVoucherRules
{
    /// <summary>
    /// The accounting voucher types the voucher screen offers, by type number; 90 (Mahsup) is the
    /// preference's default.
    /// </summary>
    public static readonly IReadOnlyDictionary<int, string> Types = new Dictionary<int, string>
    {
        [90] = "Mahsup Fişi", [91] = "Tahsil Fişi", [92] = "Tediye Fişi", [93] = "Açılış Fişi", [94] = "Kapanış Fişi"
    };
}
