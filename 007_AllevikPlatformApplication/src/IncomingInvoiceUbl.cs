/*
 * Turns stored e-invoice bytes into an IncomingInvoice. Unpack yields either the raw XML or each
 * .xml entry of a ZIP archive. Load parses each one through Reader, which prohibits DTDs and uses
 * no resolver, and turns malformed XML into an ArgumentException. Parse then requires exactly one
 * UBL Invoice element and reads its header, supplier party, lines and payable total. Missing
 * elements give empty text or zero amounts; only a bad issue date or unreadable amount text
 * throws.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Application;

/// <summary>
/// Vat holds the line's tax percent and Tax its tax amount, as Parse fills them.
/// </summary>
public sealed record IncomingInvoiceLine(string Number, string Code, string Name, decimal Quantity, string Unit, decimal Price, decimal Net, decimal Vat, decimal Tax);

/// <summary>
/// The fields of a received UBL e-invoice that the server shows and checks.
/// </summary>
public sealed record IncomingInvoice(string Number, string Uuid, DateTime Date, string Profile, string TypeCode, string SupplierTaxId, string SupplierName, string Currency, decimal Total, IncomingInvoiceLine[] Lines);

/// <summary>
/// Reads UBL documents without DTDs or external resolution.
/// </summary>
public static class IncomingInvoiceUbl
{
    public static readonly XNamespace Namespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    public static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    public static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// With Prohibit, any DOCTYPE raises an XmlException, which Load turns into an
    /// ArgumentException; with no resolver, no external resource is fetched.
    /// </summary>
    public static XmlReader Reader(Stream stream) =>
        XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });

    public static XDocument Load(byte[] xml)
    {
        using var stream = new MemoryStream(xml);
        using var reader = Reader(stream);
        try { return XDocument.Load(reader); }
        catch (XmlException) { throw new ArgumentException("UBL XML okunamadı."); }
    }

    /// <summary>
    /// Stored UBL is either the XML itself or a ZIP archive holding XML files; each XML is returned.
    /// </summary>
    public static IEnumerable<byte[]> Unpack(byte[] raw)
    {
        // ZIP archives begin with the bytes "PK", so anything shorter than four bytes or lacking
        // that prefix is treated as plain XML and returned unchanged.
        if (raw.Length < 4 || raw[0] != (byte)'P' || raw[1] != (byte)'K') return [raw];
        using var archive = new ZipArchive(new MemoryStream(raw), ZipArchiveMode.Read);
        var files = new List<byte[]>();
        // Entry names are matched by suffix, ignoring case; an archive with no .xml entry gives an
        // empty sequence, not an error.
        foreach (var entry in archive.Entries.Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            using var output = new MemoryStream();
            using (var input = entry.Open()) input.CopyTo(output);
            files.Add(output.ToArray());
        }
        return files;
    }

    public static IncomingInvoice Parse(byte[] xml)
    {
        // Taking two is enough to tell one Invoice from several. Descendants also finds an Invoice
        // nested inside a wrapping element.
        var roots = Load(xml).Descendants(Namespace + "Invoice").Take(2).ToArray();
        if (roots.Length != 1) throw new ArgumentException("UBL içinde tek fatura belgesi bekleniyor.");
        var document = roots[0];
        string Text(XElement? node, XName name) => node?.Element(name)?.Value.Trim() ?? "";
        decimal Amount(XElement? node, XName name)
        {
            var text = Text(node, name);
            // A missing or blank element counts as 0; only text that is present but unreadable
            // fails. These number styles refuse thousands separators and exponents.
            if (text.Length == 0) return 0;
            if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)) throw new ArgumentException("UBL tutarı geçersiz: " + text);
            return value;
        }
        var supplier = document.Element(Cac + "AccountingSupplierParty")?.Element(Cac + "Party");
        // The trade name from PartyName wins, and RegistrationName is used only when it is blank.
        var name = Text(supplier?.Element(Cac + "PartyName"), Cbc + "Name") is { Length: > 0 } party ? party : Text(supplier?.Element(Cac + "PartyLegalEntity"), Cbc + "RegistrationName");
        // Only an identification whose schemeID is VKN or TCKN supplies the tax id; the first such
        // one is taken, and none gives "".
        var tax = supplier?.Elements(Cac + "PartyIdentification").Select(p => p.Element(Cbc + "ID")).FirstOrDefault(p => p?.Attribute("schemeID")?.Value is "VKN" or "TCKN")?.Value.Trim() ?? "";
        // The issue date must be exactly yyyy-MM-dd, and a missing date fails as well.
        if (!DateTime.TryParseExact(Text(document, Cbc + "IssueDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new ArgumentException("UBL fatura tarihi geçersiz.");
        var lines = document.Elements(Cac + "InvoiceLine").Select(line =>
        {
            var item = line.Element(Cac + "Item");
            var quantity = line.Element(Cbc + "InvoicedQuantity");
            var subtotal = line.Element(Cac + "TaxTotal")?.Element(Cac + "TaxSubtotal");
            // The rate comes from TaxCategory/Percent and falls back to a Percent directly under
            // TaxSubtotal when the first reads 0; only the line's first TaxSubtotal is read.
            return new IncomingInvoiceLine(Text(line, Cbc + "ID"), Text(item?.Element(Cac + "SellersItemIdentification"), Cbc + "ID"), Text(item, Cbc + "Name"),
                Amount(line, Cbc + "InvoicedQuantity"), quantity?.Attribute("unitCode")?.Value ?? "", Amount(line.Element(Cac + "Price"), Cbc + "PriceAmount"),
                Amount(line, Cbc + "LineExtensionAmount"), Amount(subtotal?.Element(Cac + "TaxCategory"), Cbc + "Percent") is var percent and not 0 ? percent : Amount(subtotal, Cbc + "Percent"),
                Amount(line.Element(Cac + "TaxTotal"), Cbc + "TaxAmount"));
        }).ToArray();
        // The invoice total is PayableAmount, which is 0 when LegalMonetaryTotal or the amount is
        // absent.
        var total = document.Element(Cac + "LegalMonetaryTotal");
        return new(Text(document, Cbc + "ID"), Text(document, Cbc + "UUID"), date, Text(document, Cbc + "ProfileID"), Text(document, Cbc + "InvoiceTypeCode"), tax, name,
            Text(document, Cbc + "DocumentCurrencyCode"), Amount(total, Cbc + "PayableAmount"), lines);
    }
}
