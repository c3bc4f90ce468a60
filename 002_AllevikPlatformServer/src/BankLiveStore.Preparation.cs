using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class BankLiveStore
{
    /// <summary>
    /// The customer a live movement most likely belongs to: by the counter IBAN (never one of the
    /// company's own) and by the counterparty tax numbers (never the company's own), among the
    /// customers the user may see; BankLiveMatchingRules.SuggestCustomer decides. Null when none.
    /// </summary>
    static Dictionary<string, object?>? SuggestPreparationCustomer(Dictionary<string, object?> live, PreparationCustomers customers, CustomerAccess access, IReadOnlyList<string> ownTaxes)
    {
        bool Visible(Dictionary<string, object?> r) => access.Unrestricted
            || !access.HiddenTypes.Contains(Convert.ToInt16(r.GetValueOrDefault("Turu") ?? 0))
                && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("YetkiKodu"))) || access.Codes.Contains(Convert.ToString(r["YetkiKodu"])!))
                && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("BolumKodu"))) || access.Departments.Contains(Convert.ToString(r["BolumKodu"])!));
        var visible = customers.Rows.Where(Visible).ToList();
        var iban = BankLiveMatchingRules.NormalizeIban(Convert.ToString(live.GetValueOrDefault("KarsiHesapIBAN")));
        var ibanMatches = iban.Length == 0 || customers.OwnIbans.Contains(iban) ? [] : visible.Where(r => BankLiveMatchingRules.NormalizeIban(Convert.ToString(r.GetValueOrDefault("BankaIban"))) == iban).Select(r => I(r, "CariId"));
        var own = ownTaxes.Select(BankLiveMatchingRules.NormalizeTax).ToHashSet();
        var taxes = new[] { "AlacakliVKN", "AmirVKN", "BorcluVKN", "LehdarTCKN", "VKN" }.Select(k => BankLiveMatchingRules.NormalizeTax(Convert.ToString(live.GetValueOrDefault(k))))
            .Where(t => t.Length >= 10 && !own.Contains(t)).ToHashSet();
        var taxMatches = visible.Where(r => taxes.Contains(BankLiveMatchingRules.NormalizeTax(Convert.ToString(r.GetValueOrDefault("VergiNo")))) || taxes.Contains(BankLiveMatchingRules.NormalizeTax(Convert.ToString(r.GetValueOrDefault("TckNo"))))).Select(r => I(r, "CariId"));
        var id = BankLiveMatchingRules.SuggestCustomer(ibanMatches, taxMatches);
        return id == 0 ? null : visible.First(r => I(r, "CariId") == id);
    }
}
