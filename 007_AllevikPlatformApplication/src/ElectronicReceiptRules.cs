/*
 * Checks a generated UBL credit note against the ERP figures it was built from, and throws
 * CardRuleException on the first mismatch. It also resolves the web service addresses stored in
 * company settings. Addresses on two known hosts that point at a known service path are rewritten
 * to the path of the service being called. The file also lists the electronic-document tool
 * screens and turns JSON input for the two editable definition lists into typed column values. Its
 * last helper returns the Monday-to-Sunday week around a date.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Allevik.Platform.Application;

public static class ElectronicReceiptRules
{
    public static void Validate(XDocument xml, string number, string uuid, string type, string companyTax, string customerTax, int currency, decimal rate, decimal net, decimal total, decimal foreignTotal)
    {
        var cbc = (XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        var cac = (XNamespace)"urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        var root = xml.Root;
        // The root must be a CreditNote in the UBL namespace, and its ID, UUID and type code must
        // equal the ERP values. A missing element yields null, which never equals a string, so it
        // fails the check too.
        if (root?.Name != XName.Get("CreditNote", "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2") || root.Element(cbc + "ID")?.Value != number || root.Element(cbc + "UUID")?.Value != uuid
            || root.Element(cbc + "ProfileID")?.Value != "EARSIVBELGE" || root.Element(cbc + "CreditNoteTypeCode")?.Value != type)
            throw new CardRuleException("Üretilen UBL kimliği veya türü ERP belgesiyle uyuşmuyor.");
        // Finds the first PartyIdentification ID under the party whose schemeID is VKN or TCKN. It
        // returns null when the party or the ID is absent.
        static string? scheme(XElement? party, XNamespace cac, XNamespace cbc) => party?.Descendants(cac + "PartyIdentification").Elements(cbc + "ID").FirstOrDefault(e => e.Attribute("schemeID")?.Value is "VKN" or "TCKN")?.Value;
        if (scheme(root.Element(cac + "AccountingSupplierParty"), cac, cbc) != companyTax.Trim() || scheme(root.Element(cac + "AccountingCustomerParty"), cac, cbc) != customerTax.Trim())
            throw new CardRuleException("UBL şirket/cari vergi kimliği ERP kaydıyla uyuşmuyor.");
        if (!root.Elements(cac + "CreditNoteLine").Any()) throw new CardRuleException("UBL içinde makbuz/adisyon kalemi bulunmuyor.");
        // A currency code above 1 is handled as a foreign currency. The rate divides the net
        // amount below, so it must be positive.
        if (currency > 1 && rate <= 0m) throw new CardRuleException("ERP döviz kuru sıfır veya negatif. Mali tutar üretilemez.");
        var money = root.Element(cac + "LegalMonetaryTotal");
        // Parses the XML amount with the invariant culture and compares it to the expected value
        // rounded to two places with Math.Round's default banker's rounding. A missing or
        // unparsable element makes the comparison false. Decimal equality ignores scale, so
        // "33.330" matches 33.33.
        static bool same(XElement? node, string field, decimal expected, XNamespace cbc) { var ok = decimal.TryParse(node?.Element(cbc + field)?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var v); return ok && v == Math.Round(expected, 2); }
        // In foreign currency the net is converted first, so a net of 1000 at rate 30 expects
        // 33.33. The payable amount is then compared to foreignTotal instead of total.
        if (!same(money, "TaxExclusiveAmount", currency > 1 ? net / rate : net, cbc) || !same(money, "PayableAmount", currency > 1 ? foreignTotal : total, cbc))
            throw new CardRuleException("UBL mali toplamları ERP kaynak hesaplarıyla uyuşmuyor. Belge gönderilmedi.");
    }
}
public static class ElectronicServiceAddresses
{
    public const string Invoice = "SmartInvoiceServiceUrl", Query = "SmartQueryServiceUrl", Archive = "SmartArchiveServiceUrl";
    public static readonly string[] Fields = [Invoice, Query, Archive];
    public const string DefaultInvoice = "http://service.smartdonusum.com/InvoiceService/InvoiceWS", DefaultQuery = "http://service.smartdonusum.com/QueryInvoiceService/QueryDocumentWS", DefaultArchive = "http://service.smartdonusum.com/EArchiveInvoiceService/EArchiveInvoiceWS", DefaultDispatch = "http://service.smartdonusum.com/DespatchService/DespatchWS", DefaultDispatchQuery = "http://service.smartdonusum.com/QueryDespatchService/QueryDespatchWS", DefaultProducer = "http://service.smartdonusum.com/EArchiveVoucherService/EArchiveVoucherWS", DefaultAdisyon = "https://servis.kolayentegrasyon.net/EReceiptService/EReceiptWS";
    /// <summary>
    /// Credit queries use the dispatch address key or the archive field. A non-dispatch lookup
    /// falls back to a second key when the first is blank. The address is then mapped by
    /// ForContract onto the dispatch or archive service path.
    /// </summary>
    public static string ResolveCredits(IReadOnlyDictionary<string, object?> company, bool dispatch) { string read(string key) => Convert.ToString(company.GetValueOrDefault(key))?.Trim() ?? ""; var address = read(dispatch ? "EirsaliyePortalAdresi" : Archive); if (!dispatch && address.Length == 0) address = read("EfaturaPortalAdresi"); if (address.Length == 0) throw new CardRuleException(dispatch ? "Kontör sorgulamak için Şirket Tanımları > E-Entegratör Bilgileri > Service Host İrsaliye adresini tamamlayın." : "Kontör sorgulamak için Şirket Tanımları > E-Entegratör Bilgileri bölümünde Smart E-Arşiv Servis Adresi veya Service Host adresini tamamlayın."); return ForContract(address, dispatch ? DefaultDispatch : DefaultArchive); }
    public static string Resolve(IReadOnlyDictionary<string, object?> company, string field)
    {
        // Only the three configurable fields are accepted. A blank value means the built-in
        // default for that field, and that default is returned without validation.
        if (!Fields.Contains(field, StringComparer.Ordinal)) throw new ArgumentException("Smart servis alanı geçersiz.");
        var value = Convert.ToString(company.GetValueOrDefault(field))?.Trim() ?? "";
        if (value.Length == 0) return field switch { Invoice => DefaultInvoice, Query => DefaultQuery, Archive => DefaultArchive, _ => throw new ArgumentException("Smart servis alanı geçersiz.") };
        Validate(value); return ForContract(value, field switch { Invoice => DefaultInvoice, Query => DefaultQuery, Archive => DefaultArchive, _ => throw new ArgumentException("Smart servis alanı geçersiz.") });
    }
    /// <summary>
    /// Addresses on any other host, or on a path that is not one of the six known service paths,
    /// are returned as written. A matching address keeps its scheme, host, port and query, but its
    /// path is replaced by the contract's path. For example, a query-service path with an archive
    /// contract is rebuilt to the archive path.
    /// </summary>
    public static string ForContract(string address, string contractAddress)
    {
        Validate(address);
        var uri = new Uri(address);
        if (!new[] { "servis.smartdonusum.com", "service.smartdonusum.com" }.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)) return address;
        // The trailing slash is trimmed only for this lookup. A known path ending in "/" is
        // therefore still rebuilt in the line below, even when the contract path is the same.
        if (!new[] { DefaultInvoice, DefaultQuery, DefaultArchive, DefaultDispatch, DefaultDispatchQuery, DefaultProducer }.Select(a => new Uri(a).AbsolutePath).Contains(uri.AbsolutePath.TrimEnd('/'), StringComparer.OrdinalIgnoreCase)) return address;
        var contractPath = new Uri(contractAddress).AbsolutePath;
        return string.Equals(uri.AbsolutePath, contractPath, StringComparison.Ordinal) ? address : new UriBuilder(uri) { Path = contractPath }.Uri.AbsoluteUri;
    }
    private static void Validate(string value)
    {
        // Requires an absolute http or https address of at most 2048 characters, with no user info
        // and no fragment.
        if (value.Length > 2048 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
            throw new CardRuleException("Şirket Tanımları > E-Entegratör Bilgileri > Allevik Smart Servis Adresleri bölümünde geçerli bir HTTP/HTTPS adresi girin. Kullanıcı/parola ayrı alanlarda tutulur; boş adres ERP varsayılanını kullanır.");
    }
    /// <summary>
    /// Only non-blank values are checked, because a blank field falls back to the default address
    /// in Resolve.
    /// </summary>
    public static void ValidateChanges(IReadOnlyDictionary<string, object?> changes) { foreach (var f in Fields) if (changes.TryGetValue(f, out var v) && !string.IsNullOrWhiteSpace(Convert.ToString(v))) Validate(Convert.ToString(v)!.Trim()); }
}
/// <summary>
/// A null Table means the tool has no backing definition table. CompanyScoped marks tables whose
/// rows belong to one company.
/// </summary>
public sealed record ElectronicToolMode(string Kind, string Program, string Form, string Title, string? Table = null, string Key = "Id", bool CompanyScoped = false);
public static class ElectronicToolsRules
{
    public static readonly ElectronicToolMode[] Modes =
    [
        new("test", "16-4-2", "FormETestModulu", "E-Fatura Test Araçları"),
        new("credits", "16-4-5", "FormKullanimVeKontorBilgisi", "Kontör Ve Kullanım Bilgisi"),
        new("payment", "16-4-6", "OnlinePayment", "Online Ödeme ve Kontör Alım"),
        new("payment-tools", "98-015", "OnlinePaymentTools", "Online Ödeme ve Kontör Alım"),
        new("notes", "16-5-3", "FormEfaturaOzelKodAciklamaEsleme", "E-Belge ÖzelKod Özel Açıklama Eşlemesi", "EfaturaOzelKodAciklamaEsleme"),
        new("references", "16-5-4", "FormEbelgeOzelAdditionalDocument", "E-Belge Özel Additional Document Referans Bağlantısı", "SirketEbelgeAdditionalDocumentReference", CompanyScoped: true),
        new("adisyon-outgoing", "16-6-1", "FormGidenEadisyonlar", "Giden E-Adisyonlar", "EAdisyon", CompanyScoped: true),
        new("adisyon-send", "16-6-2", "FormEadisyonGonder", "E-Adisyon Gönder"),
        new("producer-outgoing", "16-7-1", "FormGidenEmustahsilMakbuzlari", "Giden E-Müstahsil Makbuzları", "EMustahsilMakbuzu", CompanyScoped: true),
        new("producer-send", "16-7-2", "FormEmustahsilMakbuzuGonder", "E-Müstahsil Makbuzu Gönder")
    ];
    /// <summary>
    /// Throws ArgumentException for an unknown kind.
    /// </summary>
    public static ElectronicToolMode Mode(string kind) => Modes.SingleOrDefault(m => m.Kind == kind) ?? throw new ArgumentException("E-Dönüşüm aracı geçersiz.");
    public static bool Editable(string kind) => kind is "notes" or "references";
    /// <summary>
    /// Gives the accepted columns for the two editable kinds and throws for every other kind.
    /// </summary>
    public static string[] Fields(string kind) => kind switch { "notes" => ["OzelKod", "EfaturaAciklama", "EirsaliyeAciklama"], "references" => ["Aktif", "IDStr", "DocumentTypeCode", "DocumentType", "DocumentDescription", "TarihGuncel", "SabitIssueDate", "UygulanacakCariId"], _ => throw new ArgumentException("Bu araç bir tanım listesi değil.") };
    public static Dictionary<string, object?> Values(string kind, IReadOnlyDictionary<string, System.Text.Json.JsonElement> input)
    {
        // Any key outside the kind's columns is rejected; the check is case-sensitive. Every
        // column is then filled, so the result has exactly the kind's columns.
        var fields = Fields(kind); if (input.Keys.Any(k => !fields.Contains(k))) throw new ArgumentException("Tanımda desteklenmeyen alan var.");
        var values = new Dictionary<string, object?>();
        // An absent key leaves a default JsonElement whose kind is Undefined, so it counts as
        // missing just like an explicit JSON null.
        foreach (var field in fields) { input.TryGetValue(field, out var e); var missing = e.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null;
            // A missing Aktif or TarihGuncel defaults to true, and other missing flags default to
            // false. A present value must be a JSON boolean.
            if (field is "Aktif" or "TarihGuncel" or "TamIstisna" or "IhracKayitli" or "OzelMatrah") values[field] = missing ? field is "Aktif" or "TarihGuncel" : e.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False ? e.GetBoolean() : throw new ArgumentException($"{field} mantıksal değer olmalıdır.");
            else if (field == "UygulanacakCariId") { var id = missing ? 0 : e.ValueKind == System.Text.Json.JsonValueKind.Number && e.TryGetInt32(out var n) ? n : throw new ArgumentException("Cari seçimi geçersiz."); if (id < 0) throw new ArgumentException("Cari seçimi geçersiz."); values[field] = id; }
            else if (field == "SabitIssueDate") values[field] = missing || e.ValueKind == System.Text.Json.JsonValueKind.String && e.GetString() == "" ? null : e.ValueKind == System.Text.Json.JsonValueKind.String && DateOnly.TryParseExact(e.GetString(), "yyyy-MM-dd", out var d) ? d.ToDateTime(TimeOnly.MinValue) : throw new ArgumentException("Sabit tarih geçersiz.");
            else values[field] = missing ? "" : e.ValueKind == System.Text.Json.JsonValueKind.String ? kind == "references" ? e.GetString()!.Trim() : e.GetString() : throw new ArgumentException($"{field} metin olmalıdır.");
        }
        return values;
    }
    /// <summary>
    /// DayOfWeek puts Sunday at 0, so (day + 6) % 7 counts days back to Monday. A Wednesday (3)
    /// gives 2, and a Sunday gives 6. The week therefore runs from Monday to the following Sunday.
    /// </summary>
    public static (DateOnly Start, DateOnly End) Week(DateOnly date) { var start = date.AddDays(-(((int)date.DayOfWeek + 6) % 7)); return (start, start.AddDays(6)); }
}
