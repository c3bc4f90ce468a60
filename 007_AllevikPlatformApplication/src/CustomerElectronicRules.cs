namespace Allevik.Platform.Application;

/// <summary>
/// The e-document (e-invoice, e-despatch) fields of the customer card and the licence modules they
/// need.
/// </summary>
public static class CustomerElectronicRules
{
    static bool Invoice(string key) => key.StartsWith("Efatura", StringComparison.OrdinalIgnoreCase);
    static bool Despatch(string key) => key.StartsWith("EIrsaliye", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// An e-invoice field needs the invoice module, an e-despatch field the despatch module; other
    /// fields are always enabled.
    /// </summary>
    public static bool Enabled(string key, bool invoice, bool despatch) => !(Invoice(key) && !invoice) && !(Despatch(key) && !despatch);
    /// <summary>
    /// Refuses with 403 when any key belongs to a module the licence lacks.
    /// </summary>
    public static void Demand(IEnumerable<string> keys, bool invoice, bool despatch)
    {
        foreach (var key in keys) if (!Enabled(key, invoice, despatch)) throw new CardRuleException((Invoice(key) ? "E-Fatura" : "E-İrsaliye") + " modülü lisansı bulunamadı.", 403);
    }
    /// <summary>
    /// A written scenario index also writes its scenario text (EfaturaSenaryoText, EIrsaliyeSenaryoText).
    /// </summary>
    public static void MapScenarios(IDictionary<string, string?> changes, IReadOnlyDictionary<string, string?> values)
    {
        foreach (var key in new[] { "EfaturaSenaryo", "EIrsaliyeSenaryo" })
            if (changes.ContainsKey(key)) changes[key + "Text"] = CustomerCardRules.OptionLabel(key, values.GetValueOrDefault(key));
    }
    /// <summary>
    /// The ERP table of registered e-document users holding the labels of a kind (invoice or
    /// despatch); the type is PK (posta kutusu) or GB (gönderici birim).
    /// </summary>
    public static string Table(string? kind, string? type)
    {
        if (kind is not ("invoice" or "despatch") || type is not ("PK" or "GB")) throw new CardRuleException("E-Belge etiket türü geçersiz.", 400);
        return kind == "invoice" ? "EfaturaKullanicilari" : "EIrsaliyeKullanicilari";
    }
    /// <summary>
    /// The tax id to look labels up by: a 10-digit VergiNo, else an 11-digit TckNo.
    /// </summary>
    public static string Tax(string? vergiNo, string? tckNo)
    {
        var tax = string.IsNullOrWhiteSpace(vergiNo) ? tckNo?.Trim() : vergiNo.Trim();
        if (tax is null || tax.Length is not (10 or 11) || !tax.All(char.IsAsciiDigit)) throw new CardRuleException("Vergi No veya TC Kimlik No geçersiz.", 400);
        return tax;
    }
}
