namespace Allevik.Platform.Application;

/// <summary>
/// The TÜRMOB taxpayer lookup of the customer card: which id is asked and how the answer fills the
/// card.
/// </summary>
public static class CustomerTaxpayerRules
{
    /// <summary>
    /// A 10-digit VergiNo, or when it is blank an 11-digit TckNo.
    /// </summary>
    public static string QueryId(string? vergiNo, string? tckNo)
    {
        var tax = (string.IsNullOrWhiteSpace(vergiNo) ? tckNo : vergiNo)?.Trim() ?? "";
        if (tax.Length != (string.IsNullOrWhiteSpace(vergiNo) ? 11 : 10) || !tax.All(char.IsAsciiDigit)) throw new CardRuleException("Sorgu için 10 haneli Vergi No veya 11 haneli TC Kimlik No girin.", 400);
        return tax;
    }
    static readonly (string Answer, string Field)[] Fields = { ("Unvan", "Adi"), ("VergiDairesi", "VergiDaire"), ("Adres", "Adres"), ("Il", "Il"), ("Ilce", "Ilce") };
    /// <summary>
    /// The card values the answer gives: the asked id in VergiNo or TckNo and each non-blank
    /// answer field; a person without a title gets Adi Soyadi as name.
    /// </summary>
    public static Dictionary<string, string> Map(IReadOnlyDictionary<string, string> response, string tax)
    {
        var values = new Dictionary<string, string> { [tax.Length == 11 ? "TckNo" : "VergiNo"] = tax };
        foreach (var (answer, field) in Fields) if (!string.IsNullOrWhiteSpace(response.GetValueOrDefault(answer))) values[field] = response[answer].Trim();
        if (!values.ContainsKey("Adi") && (response.GetValueOrDefault("Adi") + " " + response.GetValueOrDefault("Soyadi")).Trim() is { Length: > 0 } name) values["Adi"] = name;
        return values;
    }
}
