/*
 * Reads sales invoices and waybills from a VisionPlus ERP through SOAP calls and turns each one
 * into a VisionPlusDocument with mapped lines, customer location and warnings. Login has to run
 * first, because it stores the authorization key that Credentials then sends, with company and
 * branch, in every later search. List fetches the document headers for a date range and resolves
 * each customer and item code through further searches, cached for that call. It also keeps the
 * serialized source lines so that Refresh can later rebuild the lines, and optionally the customer
 * location, from fresh cards. Connection values come from the profile, and the service URLs fall
 * back to built-in addresses.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// An instance holds one profile and one key, so all calls on it share the key set by the latest
/// Login.
/// </summary>
sealed class VisionPlusClient
{
    /// <summary>
    /// Sales qualifies the invoice and waybill search requests, Idea the customer and item
    /// searches, and Auth the key request.
    /// </summary>
    private static readonly XNamespace Sales = "http://tempuri.org/";
    private static readonly XNamespace Idea = "http://ideaservice/";
    private static readonly XNamespace Auth = "http://vpservice/authorization";
    /// <summary>
    /// These fallback addresses are keyed by the same field names P receives, and are used only
    /// when the profile leaves that field empty.
    /// </summary>
    internal static readonly Dictionary<string, string> DefaultAddresses = new()
    {
        ["AuthServiceUrl"] = "https://vp.erp-host.example/saaswebservice/AuthService.asmx",
        ["CustomerServiceUrl"] = "https://vp.erp-host.example/saaswebservice/Base/CustomerService.asmx",
        ["ItemServiceUrl"] = "https://vp.erp-host.example/saaswebservice/Base/ItemService.asmx",
        ["SalesServiceUrl"] = "https://vp.erp-host.example/saaswebservice/Sales/SalesPurchase.asmx"
    };
    /// <summary>
    /// key stays empty until Login succeeds and is sent as AuthorizationKey in each search request.
    /// </summary>
    private IntegrationSoapClient soap; private Dictionary<string, object?> profile; private string key;
    public VisionPlusClient(IntegrationSoapClient soap, Dictionary<string, object?> profile) { this.soap = soap; this.profile = profile; key = ""; }
    /// <summary>
    /// Reads "VisionPlus" plus the field from the profile, and an empty result falls back to
    /// DefaultAddresses. With nothing stored, P("SalesServiceUrl") returns the built-in sales URL,
    /// while P("Company") stays "".
    /// </summary>
    private string P(string field) { var value = SdrStore.S(profile, "VisionPlus" + field); return value == "" && DefaultAddresses.TryGetValue(field, out var address) ? address : value; }
    /// <summary>
    /// Matching is by local name only, so a child is found whatever namespace the response uses,
    /// and only the first match counts.
    /// </summary>
    private static XElement? E(XElement root, string name) => root.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    private static string S(XElement root, string name) => E(root, name)?.Value ?? "";
    /// <summary>
    /// Returns null for a missing element and also for one marked xsi:nil="true", whereas S returns
    /// the text of a nil-marked element and "" only when the element is missing.
    /// </summary>
    private static string? T(XElement root, string name)
    {
        var e = E(root, name);
        return e is null || e.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value == "true" ? null : e.Value;
    }
    /// <summary>
    /// XmlConvert reads the culture-independent XML number form, so "1234.50" parses and "1.234,50"
    /// fails. An empty required field also fails, because "" is rejected. Both parse failures and
    /// overflow become VisionPlusMappingException, which List turns into an error row.
    /// </summary>
    private static decimal N(XElement root, string name, bool required = true)
    {
        var text = S(root, name);
        if (text == "" && !required) return 0m;
        try { return XmlConvert.ToDecimal(text); }
        catch (FormatException) { throw new VisionPlusMappingException("VisionPlus sayısal alanı okunamadı: " + name); }
        catch (OverflowException) { throw new VisionPlusMappingException("VisionPlus sayısal alanı sınırı aşıyor: " + name); }
    }
    /// <summary>
    /// Snapshots a line against VisionPlusRawSchema: a nil-marked field gives null, and a leaf
    /// gives its text. A datetime leaf that parses goes through WallClock and is written in
    /// round-trip "O" form, while one that fails to parse keeps its original text. A field with
    /// children gives compact XML, and a missing field gives the schema default.
    /// </summary>
    internal static Dictionary<string, string?> Raw(XElement line)
        => VisionPlusRawSchema.Fields.ToDictionary(f => f.Name, f =>
        {
            var e = E(line, f.Name);
            if (e is not null)
            {
                if (e.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value == "true") return null;
                if (!e.HasElements)
                {
                    if (f.Kind == "datetime" && DateTime.TryParse(e.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var sourceTime))
                        return ErpJsonDates.WallClock(sourceTime).ToString("O", CultureInfo.InvariantCulture);
                    return e.Value;
                }
                return e.ToString(SaveOptions.DisableFormatting);
            }
            return f.Default;
        });
    /// <summary>
    /// The array is built per request, so it carries whatever key holds at that moment.
    /// </summary>
    private XElement[] Credentials(XNamespace ns) => new[] { new XElement(ns + "AuthorizationKey", key), new XElement(ns + "ActiveCompany", P("Company")), new XElement(ns + "ActiveBranch", P("Branch")) };
    internal async Task Login(CancellationToken ct)
    {
        // Checks the four profile values before any network call, since none of them has a default
        // address.
        if (new[] { "UserName", "Password", "Company", "Branch" }.Any(f => P(f) == "")) throw new CardRuleException("Şirket kartındaki VisionPlus bağlantı alanlarını tamamlayın.", 409);
        // The whole text value of the response element is taken as the key.
        key = (await soap.CallIn(P("AuthServiceUrl"), Auth.NamespaceName, "GetAuthorizationKey", ct, new XElement(Auth + "UserName", P("UserName")), new XElement(Auth + "Password", P("Password")))).Value;
        if (string.IsNullOrWhiteSpace(key)) throw new CardRuleException("VisionPlus yetkilendirme anahtarı alınamadı.", 422);
    }

    internal async Task<VisionPlusDocument[]> List(int mode, DateTime start, DateTime end, CancellationToken ct)
    {
        // Mode 0 uses the invoice search, and modes 1 and 2 both use the waybill search, differing
        // only in the mode stored on each row.
        if (mode is < 0 or > 2 || end < start) throw new ArgumentException("VisionPlus tür veya tarih aralığı geçersiz.");
        // start.Date cuts BeginDate to midnight, while EndDate is sent with its time part
        // unchanged.
        var root = await soap.CallIn(P("SalesServiceUrl"), Sales.NamespaceName, mode == 0 ? "SalesInvoiceSearch" : "SalesWaybillSearch",
            ct, VisionPlusSearchSchema.Create(Sales, "InvoiceSearchParameter", new() { ["BeginDate"] = start.Date, ["EndDate"] = end }).Concat(Credentials(Sales)).ToArray());
        var invoices = root.Elements().Where(e => e.Name.LocalName == "InvoiceParameter").ToArray();
        // More than 10000 headers rejects the whole range before any customer or item lookup runs.
        if (invoices.Length > 10000) throw new CardRuleException("VisionPlus liste sınırı aşıldı. Tarih aralığını daraltın.", 409);
        // The caches live only for this call. A code with no customer card is cached as null, so
        // it is not searched again.
        var cardsById = new Dictionary<string, XElement?>();
        var itemsByKey = new Dictionary<string, XElement[]>();
        var rows = new List<VisionPlusDocument>();
        // Each invoice has its own try, so a VisionPlusMappingException spoils only that row,
        // while any other exception ends the whole listing.
        foreach (var invoice in invoices) try
        {
            var customerCode = S(invoice, "CustomerId");
            if (!cardsById.TryGetValue(customerCode, out var customer))
            {
                var cards = await soap.CallIn(P("CustomerServiceUrl"), Idea.NamespaceName, "CustomerSearch", ct, VisionPlusSearchSchema.Create(Idea, "CustomerSearchParameter", new() { ["Code"] = customerCode }).Concat(Credentials(Idea)).ToArray());
                customer = cards.Elements().FirstOrDefault(e => e.Name.LocalName == "CustomerParameter");
                cardsById[customerCode] = customer;
            }
            // A cached null customer throws here again for every invoice that carries the same
            // code.
            if (customer is null) throw new VisionPlusMappingException("VisionPlus cari servisinde kayıt bulunamadı; kaynak cari eşlemesi çözümlenemedi.");
            var lines = new List<VisionPlusLine>(); var warnings = new List<string>();
            foreach (var sourceLine in E(invoice, "Lines")?.Elements() ?? Array.Empty<XElement>())
            {
                var code = S(sourceLine, "ItemId");
                // Item results are cached per code, empty ones included, so a repeated code costs
                // one search.
                if (!itemsByKey.TryGetValue(code, out var items))
            {
                var cards = await soap.CallIn(P("ItemServiceUrl"), Idea.NamespaceName, "ItemSearch", ct, VisionPlusSearchSchema.Create(Idea, "ItemSearchParameter", new() { ["Code"] = code }).Concat(Credentials(Idea)).ToArray());
                items = cards.Elements().Where(e => e.Name.LocalName == "ItemParameter").ToArray();
                itemsByKey[code] = items;
            }
                // A code that matches zero or several cards is skipped with a warning instead of
                // failing the document.
                if (items.Length != 1) { warnings.Add("Servis malzeme eşlemesi tekil değil; kaynak gibi kalem atlandı: " + code); continue; }
                var item = items[0];
                lines.Add(Line(sourceLine, item));
            }
            // The document is still added when every line was skipped.
            if (lines.Count == 0) warnings.Add("Kaynak davranışı: bu belge boş kalemle kaydedilecek.");
            var dateRaw = E(invoice, "DocumentDate");
            if (dateRaw is null || !DateTime.TryParse(dateRaw.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var documentDate))
                throw new VisionPlusMappingException("VisionPlus belge tarihi okunamadı.");
            documentDate = ErpJsonDates.WallClock(documentDate);
            var location = customer is null ? null : E(customer, "CustomerLocations")?.Elements().FirstOrDefault();
            // Row numbers come from rows.Count + 1, so they run 1, 2, 3 in invoice order with
            // error rows included. Location takes only the leaf children of the first
            // CustomerLocations entry. Totals are required, so a missing NetTotal sends the
            // invoice to the error row. The Lines elements are kept as compact strings for
            // Refresh.
            rows.Add(new VisionPlusDocument(rows.Count + 1, mode, S(invoice, "InvoiceNumber"), S(invoice, "DocumentNumber"), documentDate, S(invoice, "CurrencyId"),
                S(invoice, "Description1"), S(invoice, "DocumentTime"), customer is null ? customerCode : S(customer, "Code"), customer is null ? null : T(customer, "CommercialTitle"),
                customer is not null && E(customer, "TaxNumber") is { } tax && tax.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value != "true" ? tax.Value : null,
                S(invoice, "RepresentativeId"), E(invoice, "PaymentPeriodId") is { } pay && pay.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value != "true" ? pay.Value : null,
                N(invoice, "NetTotal"), N(invoice, "GrossTotal"), N(invoice, "TotalDiscount"), N(invoice, "TotalVat"), location is null ? new() : location.Elements().Where(e => !e.HasElements).ToDictionary(e => e.Name.LocalName, e => e.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value == "true" ? null : e.Value), lines.ToArray(), "", warnings.ToArray(), location is not null, customerCode, (E(invoice, "Lines")?.Elements() ?? Array.Empty<XElement>()).Select(e => e.ToString(SaveOptions.DisableFormatting)).ToArray()));
        }
        catch (VisionPlusMappingException ex)
        {
            // When the date can't be parsed, raw keeps DateTime.MinValue before WallClock runs.
            DateTime.TryParse(S(invoice, "DocumentDate"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var raw); raw = ErpJsonDates.WallClock(raw);
            // The error row keeps the header text but has zero totals, no lines, the exception
            // message and null source lines, so Refresh yields no lines for it.
            rows.Add(new VisionPlusDocument(rows.Count + 1, mode, S(invoice, "InvoiceNumber"), S(invoice, "DocumentNumber"), raw, S(invoice, "CurrencyId"), S(invoice, "Description1"), S(invoice, "DocumentTime"), S(invoice, "CustomerId"), "", "", S(invoice, "RepresentativeId"), E(invoice, "PaymentPeriodId") is { } pay && pay.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value != "true" ? pay.Value : null, 0m, 0m, 0m, 0m, new(), Array.Empty<VisionPlusLine>(), ex.Message, null, false, null, null));
        }
        return rows.ToArray();
    }
    /// <summary>
    /// The code, unit and amounts come from the invoice line, and the description and first barcode
    /// come from the item card. Quantity, price, VAT rate and ConvFact2 are required. The discounts
    /// and NetTotal are optional and read as 0 when missing, so a line without TotalItemDiscount
    /// passes DiscountRate(0, net).
    /// </summary>
    private static VisionPlusLine Line(XElement line, XElement item) { var item1 = S(line, "ItemId"); return new(item1, T(item, "Description1"), E(item, "Barcodes")?.Elements().FirstOrDefault() is { } b ? T(b, "Barcode") : null, S(line, "UnitId"), N(line, "ConvFact2"), N(line, "InvoiceQuantity"), N(line, "Price"), N(line, "VatRate"), DiscountRate(N(line, "TotalItemDiscount", false), N(line, "NetTotal", false)), DiscountRate(N(line, "TotalOtherDiscount", false), N(line, "NetTotal", false)), Raw(line)); }

    /// <summary>
    /// The customer is searched again only when customer is true; otherwise the stored location and
    /// HasLocation are kept. Items are searched again for each source line with no cache.
    /// </summary>
    internal async Task<VisionPlusDocument> Refresh(VisionPlusDocument document, bool customer, CancellationToken ct)
    {
        var warnings = new List<string>();
        var lines = new List<VisionPlusLine>();
        var location = document.Location;
        var hasLocation = document.HasLocation;
        if (customer)
        {
            var cards = await soap.CallIn(P("CustomerServiceUrl"), Idea.NamespaceName, "CustomerSearch", ct, VisionPlusSearchSchema.Create(Idea, "CustomerSearchParameter", new() { ["Code"] = document.CustomerCode }).Concat(Credentials(Idea)).ToArray());
            var record = cards.Elements().FirstOrDefault(e => e.Name.LocalName == "CustomerParameter");
            var place = record is null ? null : E(record, "CustomerLocations")?.Elements().FirstOrDefault();
            hasLocation = place is not null;
            location = place is null ? new() : place.Elements().Where(e => !e.HasElements).ToDictionary(e => e.Name.LocalName, e => e.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value == "true" ? null : e.Value);
        }
        foreach (var raw in (document.SourceLines ?? Array.Empty<string>()))
        {
            // Mapping errors raised while reparsing or in Line are not caught here, so they end
            // the refresh.
            var source = XElement.Parse(raw); var code = S(source, "ItemId");
            var items = (await soap.CallIn(P("ItemServiceUrl"), Idea.NamespaceName, "ItemSearch", ct, VisionPlusSearchSchema.Create(Idea, "ItemSearchParameter", new() { ["Code"] = code }).Concat(Credentials(Idea)).ToArray())).Elements().Where(e => e.Name.LocalName == "ItemParameter").ToArray();
            if (items.Length != 1) warnings.Add("Servis malzeme eşlemesi tekil değil; kaynak gibi kalem atlandı: " + code);
            else lines.Add(Line(source, items[0]));
        }
        if (lines.Count == 0) warnings.Add("Kaynak davranışı: bu belge boş kalemle kaydedilecek.");
        // The with expression copies every other field unchanged, including customer name, tax
        // number and error text.
        return document with { Lines = lines.ToArray(), Warnings = warnings.ToArray(), Location = location, HasLocation = hasLocation };
    }

    /// <summary>
    /// Being internal static, this rate can be computed without a client instance, and the rule
    /// itself lives in VisionPlusFinancialRules.
    /// </summary>
    internal static decimal DiscountRate(decimal discount, decimal net) => VisionPlusFinancialRules.Discount(discount, net);
}
