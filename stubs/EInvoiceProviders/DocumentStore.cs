// Stand-in for the e-invoice providers' document store: keeps every document sent to the
// stand-in (invoices, e-archive invoices, dispatches, receipts, producer receipts, GİB envelopes)
// with its state, the taxpayer aliases seen on them, and renders stored documents as XML, zipped
// XML or a one-page PDF for the download operations.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace EInvoiceProviders;

public sealed class StoredDocument
{
    public string Family = "", Uuid = "", Id = "", Xml = "", Sender = "", Receiver = "", EnvelopeUuid = "";
    public DateTime Received = DateTime.Now;
    public string Response = "", ResponseText = "", CancelReason = "";
    public bool Cancelled;
    public XElement Root => XDocument.Parse(Xml).Root!;
    /// <summary>The first descendant with this local name under the given path of local names.</summary>
    public string Field(params string[] path) => DocumentStore.Find(Root, path)?.Value ?? "";
    public string PartyId(string party) =>
        DocumentStore.Find(Root, party, "Party", "PartyIdentification", "ID") is { } id ? id.Value : "";
    public string PartyName(string party)
    {
        var name = DocumentStore.Find(Root, party, "Party", "PartyName", "Name")?.Value;
        return name ?? (DocumentStore.Find(Root, party, "Party", "Person", "FirstName")?.Value + " " + DocumentStore.Find(Root, party, "Party", "Person", "FamilyName")?.Value).Trim();
    }
}

public sealed record Taxpayer(string TaxId, string Alias, string Kind, string Title, DateTime Created);

public sealed class DocumentStore
{
    readonly List<StoredDocument> documents = [];
    readonly List<Taxpayer> taxpayers = [];
    readonly Lock gate = new();
    /// <summary>Credits each taxpayer starts with; every document sent spends one.</summary>
    public int CreditAllowance = 1000;

    public static XElement? Find(XElement root, params string[] path)
    {
        IEnumerable<XElement> level = [root];
        foreach (var name in path) level = level.SelectMany(e => e.Elements().Where(c => c.Name.LocalName == name));
        return level.FirstOrDefault();
    }

    /// <summary>Stores a document (replacing one of the same family and UUID when replace is set)
    /// after checking it is well-formed XML, and registers its receiver's alias.</summary>
    public StoredDocument Add(string family, string uuid, string id, string xml, string sender, string receiver, bool replace = false)
    {
        var document = new StoredDocument { Family = family, Uuid = uuid, Id = id, Xml = xml, Sender = sender ?? "", Receiver = receiver ?? "", EnvelopeUuid = Guid.NewGuid().ToString() };
        var root = document.Root;
        if (string.IsNullOrEmpty(document.Uuid)) document.Uuid = Find(root, "UUID")?.Value ?? "";
        if (string.IsNullOrEmpty(document.Id)) document.Id = Find(root, "ID")?.Value ?? "";
        if (document.Uuid.Length == 0) throw new ProviderFault("Belgede UUID yok.");
        lock (gate)
        {
            var existing = documents.FindIndex(d => d.Family == family && d.Uuid == document.Uuid);
            if (replace && existing < 0) throw new ProviderFault("Güncellenecek belge bulunamadı: " + document.Uuid);
            if (!replace && existing >= 0) throw new ProviderFault("Bu UUID ile belge daha önce gönderildi: " + document.Uuid);
            if (replace) documents[existing] = document; else documents.Add(document);
            var customer = family == "despatch" ? "DeliveryCustomerParty" : "AccountingCustomerParty";
            var supplier = family == "despatch" ? "DespatchSupplierParty" : "AccountingSupplierParty";
            var kind = family == "despatch" ? "despatch" : "invoice";
            // Aliases are learned only from the documents sent here, so a taxpayer shows up in the
            // user queries only after some stored document names it; the real providers answer
            // these queries from GİB's list of registered users instead.
            Register(document.PartyId(customer), document.Receiver, kind, document.PartyName(customer));
            Register(document.PartyId(supplier), document.Sender, kind + "-sender", document.PartyName(supplier));
        }
        return document;
    }

    public void Register(string taxId, string alias, string kind, string title)
    {
        if (string.IsNullOrEmpty(taxId) || string.IsNullOrEmpty(alias)) return;
        lock (gate)
            if (!taxpayers.Any(t => t.TaxId == taxId && t.Alias == alias && t.Kind == kind))
                taxpayers.Add(new Taxpayer(taxId, alias, kind, title, DateTime.Now));
    }

    public Taxpayer[] Taxpayers(string taxId, string kind = null)
    {
        lock (gate) return taxpayers.Where(t => t.TaxId == taxId && (kind == null || t.Kind == kind)).ToArray();
    }

    public StoredDocument[] Query(string family, Func<StoredDocument, bool> where)
    {
        lock (gate) return documents.Where(d => d.Family == family && where(d)).ToArray();
    }

    public StoredDocument Single(string family, string uuid) =>
        Query(family, d => d.Uuid == uuid).FirstOrDefault() ?? throw new ProviderFault("Belge bulunamadı: " + uuid);

    public int RemainingCredits(string taxId, params string[] families)
    {
        lock (gate) return CreditAllowance - documents.Count(d => families.Contains(d.Family) && (d.PartyId("AccountingSupplierParty") == taxId || d.PartyId("DespatchSupplierParty") == taxId));
    }

    /// <summary>Document date window: plain dates compare with IssueDate, date-times with the time received.</summary>
    public static bool InWindow(StoredDocument document, string start, string end)
    {
        var received = start.Length > 10;
        var value = received ? document.Received : DateTime.Parse(document.Field("IssueDate"), CultureInfo.InvariantCulture);
        return value >= DateTime.Parse(start, CultureInfo.InvariantCulture) && value <= DateTime.Parse(end, CultureInfo.InvariantCulture);
    }

    /// <summary>The document in the asked format: XML, ZIP (the XML zipped) or PDF.</summary>
    public static byte[] Render(StoredDocument document, string format)
    {
        switch ((format ?? "XML").ToUpperInvariant())
        {
            case "XML": case "UBL": return Encoding.UTF8.GetBytes(document.Xml);
            case "ZIP":
                using (var memory = new MemoryStream())
                {
                    using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                    using (var entry = zip.CreateEntry(document.Uuid + ".xml").Open()) entry.Write(Encoding.UTF8.GetBytes(document.Xml));
                    return memory.ToArray();
                }
            // The PDF is a five-line text summary (ID and UUID, date, sender, receiver, payable
            // amount), whereas the providers return the invoice rendered in full.
            case "PDF": return Pdf([document.Id + "  " + document.Uuid, "Tarih: " + document.Field("IssueDate"), "Gönderen: " + document.PartyName("AccountingSupplierParty"), "Alıcı: " + document.PartyName("AccountingCustomerParty"), "Ödenecek: " + document.Field("LegalMonetaryTotal", "PayableAmount") + " " + document.Field("DocumentCurrencyCode")]);
            default: throw new ProviderFault("Desteklenmeyen biçim: " + format);
        }
    }

    /// <summary>A one-page PDF listing the lines (Helvetica, Latin-1 text).</summary>
    static byte[] Pdf(string[] lines)
    {
        var latin = Encoding.Latin1;
        var text = new StringBuilder("BT /F1 11 Tf 50 790 Td 14 TL\n");
        foreach (var line in lines) text.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        text.Append("ET");
        var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>", "<< /Length " + latin.GetByteCount(text.ToString()) + " >>\nstream\n" + text + "\nendstream" };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++) { offsets.Add(latin.GetByteCount(pdf.ToString())); pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
        var xref = latin.GetByteCount(pdf.ToString());
        pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return latin.GetBytes(pdf.ToString());
    }
}
