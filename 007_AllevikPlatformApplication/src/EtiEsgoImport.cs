/*
 * Turns an uploaded XML export into EtiEsgoDocument records, then one document's transactions into
 * EtiEsgoLine items with packed discounts. Parse checks the input, loads the XML without DTDs and
 * maps each record through Text, Date and Number. Lines is called afterwards per document and
 * fills discount slots through AddDiscount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Application;

public static class EtiEsgoImport
{
    /// <summary>
    /// Indexed by Parse's mode: 0 sales invoices, 1 purchase invoices, 2 card collections, 3 cash
    /// collections, 4 purchase returns, 5 sales returns.
    /// </summary>
    public static readonly string[] Modes =
    [
        "Satış Faturaları",
        "Alım Faturaları",
        "Kredi Kartı Tahsilatları",
        "Nakit Tahsilatlar",
        "Alım İade Faturaları",
        "Satış İade Faturaları"
    ];

    public static decimal Number(string text)
    {
        // Dots become commas, so "12.5" and "12,5" both parse under tr-TR as 12.5; null, empty,
        // malformed or overflowing text gives 0.
        try { return string.IsNullOrEmpty(text) ? 0m : Convert.ToDecimal(text.Replace('.', ','), System.Globalization.CultureInfo.GetCultureInfo("tr-TR")); }
        catch (FormatException) { return 0m; } catch (OverflowException) { return 0m; }
    }

    public static (decimal Rate, decimal Amount) CardVat(string text)
    {
        // Both tuple fields get the same number, so "18" yields (18, 18).
        decimal value = Number(text);
        return (value, value);
    }

    /// <summary>
    /// Only dd.MM.yyyy parses; anything else, null included, returns the fallback with Fallback
    /// set.
    /// </summary>
    private static (DateTime Value, bool Fallback) Date(string text, DateTime fallback) =>
        DateTime.TryParseExact(text, "dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date) ? (date, false) : (fallback, true);

    public static EtiEsgoDocument[] Parse(byte[] bytes, string name, int mode, DateTime clock)
    {
        if (mode < 0 || mode > 5 || bytes == null || bytes.Length == 0 || bytes.Length > 16 * 1024 * 1024)
            throw new ArgumentException("XML dosyasını ve aktarım türünü kontrol edin (en fazla16MB).");
        // Directory is stripped and case ignored, so a path ending in kkart.xml passes mode 2;
        // invoice modes accept any name.
        var fileName = Path.GetFileName(name ?? "").ToUpperInvariant();
        if (mode is 2 or 3 && fileName != (mode == 2 ? "KKART.XML" : "NAKIT.XML"))
            throw new ArgumentException(mode == 2 ? "Kredi kartı tahsilatları için KKART.XML seçin." : "Nakit tahsilatlar için NAKIT.XML seçin.");
        // Makes legacy code-page encodings declared in an export's XML header available to the
        // reader on .NET Core.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        XDocument document;
        try { using var input = new MemoryStream(bytes); var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 16777216 }; using var reader = XmlReader.Create(input, settings); document = XDocument.Load(reader); }
        catch (XmlException) { throw new ArgumentException("XML dosyasının yapısını ve karakter kodlamasını kontrol edin."); }
        // Modes 2 and 3 expect SD_TRANSACTIONS, mode 1 PURCHASE_INVOICES, modes 0, 4 and 5
        // SALES_INVOICES.
        bool collection = mode is 2 or 3; string root = collection ? "SD_TRANSACTIONS" : mode == 1 ? "PURCHASE_INVOICES" : "SALES_INVOICES";
        if (document.Root?.Name != root) throw new ArgumentException("Seçilen aktarım türü için XML kökü " + root + " olmalıdır.");
        var source = document.Root.Elements(collection ? "SD_TRANSACTION" : "INVOICE").ToArray(); if (source.Length > 10000) throw new ArgumentException("Bir dosyada en fazla10.000 belge desteklenir.");
        return source.Select((r, index) =>
        {
            // A bad due date falls back to clock, and the first payment date then falls back to
            // that due date.
            var due = Date(Text(r, "DATE"), clock);
            var firstPaymentElement = r.Element("PAYMENT_LIST")?.Elements("PAYMENT")?.FirstOrDefault();
            var firstPayment = Date(Text(firstPaymentElement, "DATE"), due.Value);
            var account = collection ? Text(r.Element("ATTACHMENT_ARP")?.Element("TRANSACTION"), "ARP_CODE") : Text(r, "ARP_CODE");
            var transactions = (r.Element("TRANSACTIONS")?.Elements("TRANSACTION") ?? Array.Empty<XElement>()).Select(t => new EtiEsgoTransaction(Text(t, "TYPE"), Text(t, "MASTER_CODE"), Text(t, "DETAIL_LEVEL"), Text(t, "QUANTITY"), Text(t, "PRICE"), Text(t, "TOTAL"), Text(t, "DISCOUNT_RATE"), Text(t, "VAT_RATE"), Text(t, "VAT_AMOUNT"), Text(t, "VAT_BASE"), Text(t, "UNIT_CODE"), Text(t, "SOURCEINDEX"))).ToArray();
            // Numbers are 1-based positions. Invoices reuse the account as title and take the
            // first payment's TOTAL, which is 0 without a payment list.
            return new EtiEsgoDocument(index + 1, mode, Text(r, "NUMBER"), Text(r, "DOC_NUMBER"), due.Value, firstPayment.Value, due.Fallback, firstPayment.Fallback, account, collection ? Text(r, "MASTER_TITLE") : account, Text(r, "SALESMAN_CODE"), Text(r, "SOURCE_WH"), Text(r, "PAYMENT_CODE"), Text(r, collection ? "DESCRIPTION" : "NOTES1"), Number(Text(collection ? r : firstPaymentElement, collection ? "AMOUNT" : "TOTAL")), transactions);
        }).ToArray();
    }

    /// <summary>
    /// A missing element or child gives null, which Number turns into 0.
    /// </summary>
    private static string Text(XElement element, string key) => element?.Element(key)?.Value;

    public static EtiEsgoLine[] Lines(EtiEsgoDocument document, Func<int, EtiEsgoTransaction, bool> accept)
    {
        // Only the first type 2 row at detail level 1 counts as global; its rate fills slot 1 of
        // every accepted line.
        var lines = new List<EtiEsgoLine>(); decimal globalDiscount = Number(document.Transactions.FirstOrDefault(t => t.Type== "2" && t.DetailLevel == "1")?.Discount); bool rejected = false;
        // Type 0 rows become lines. A later non-global type 2 discount stacks onto the line before
        // it, and one that comes before any line or follows a rejected row is dropped.
        for (int i = 0; i < document.Transactions.Length; i++) { var t = document.Transactions[i]; if (t.Type == "0") { rejected = !accept(i, t); if (rejected) continue; var row = new[] { 0m, globalDiscount > 0 ? globalDiscount : 0m, 0m, 0m, 0m, 0m }; AddDiscount(row, Number(t.Discount)); lines.Add(new EtiEsgoLine(t.Code, string.IsNullOrWhiteSpace(t.Unit) ? string.Empty : t.Unit, Number(t.Quantity), Number(t.Price), Number(t.Vat), row, i)); } else if (t.Type == "2" && t.DetailLevel != "1" && lines.Count > 0 && !rejected) AddDiscount(lines[^1].Discounts, Number(t.Discount)); }
        // E.g. own rate 10 plus two later 5% rows give [10, g, 5, 5, 0, 0].
        return lines.ToArray();
    }

    /// <summary>
    /// Fills the first empty slot among 0, 2, 3, 4, 5, never the global slot 1; a sixth rate is
    /// dropped.
    /// </summary>
    public static void AddDiscount(decimal[] rates, decimal value) { if (value <= 0) return; foreach (int index in new[] { 0, 2, 3, 4, 5 }) if (rates[index] <= 0) { rates[index] = value; return; } }
}
