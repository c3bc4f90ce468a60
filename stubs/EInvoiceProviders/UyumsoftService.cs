// Stand-in for Uyumsoft's Integration and DespatchIntegration services (SOAP 1.1): invoices and
// dispatches sent are kept; statuses, documents, the inbox list, document responses and the
// taxpayer aliases are answered from what was sent.
using System.Globalization;
using System.Xml.Linq;

namespace EInvoiceProviders;

public sealed class UyumsoftService(DocumentStore store)
{
    static readonly XNamespace T = "http://tempuri.org/";

    public XElement Handle(XElement operation)
    {
        var name = operation.Name.LocalName;
        XElement Arg(string key) => operation.Element(T + key);
        string[] Ids(string key) => Arg(key)?.Elements().Select(e => e.Value).ToArray() ?? [];
        XElement Reply(bool succeeded, object value, string message = null) => new(T + (name + "Response"), new XElement(T + (name + "Result"),
            new XElement(T + "IsSucceded", succeeded ? "true" : "false"), message == null ? null : new XElement(T + "Message", message), value == null ? null : new XElement(T + "Value", value)));
        XElement Element(string key, object value) => new(T + key, value);
        switch (name)
        {
            case "IsEInvoiceUser":
            {
                var alias = Arg("alias")?.Value ?? "";
                return Reply(true, store.Taxpayers(Arg("vknTckn")?.Value, "invoice").Any(t => alias.Length == 0 || t.Alias == alias) ? "true" : "false");
            }
            case "GetUserAliasses":
            {
                var taxId = Arg("vknTckn")?.Value;
                XElement Aliases(string key, string kind) => Element(key, store.Taxpayers(taxId, kind).Select(t => Element("string", t.Alias)));
                return Reply(true, new[] { Aliases("ReceiverboxAliases", "invoice"), Aliases("SenderboxAliases", "invoice-sender"), Aliases("DespatchReceiverboxAliases", "despatch"), Aliases("DespatchSenderboxAliases", "despatch-sender") });
            }
            case "SendInvoice":
            {
                var identities = new List<XElement>();
                foreach (var info in Arg("invoices")?.Elements(T + "InvoiceInfo") ?? [])
                {
                    var invoice = info.Element(T + "Invoice") ?? throw new ProviderFault("Fatura içeriği yok.");
                    var ubl = new XElement(XName.Get("Invoice", "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"), invoice.Attributes().Where(a => !a.IsNamespaceDeclaration), invoice.Elements());
                    var document = store.Add("uyumsoft", null, null, ubl.ToString(SaveOptions.DisableFormatting), "", info.Element(T + "TargetCustomer")?.Element(T + "Alias")?.Value);
                    identities.Add(Element("InvoiceIdentity", Element("Id", document.Uuid)));
                }
                return Reply(true, identities);
            }
            case "SendDespatch":
                foreach (var info in Arg("despatches")?.Elements(T + "DespatchInfo") ?? [])
                {
                    var advice = info.Element(T + "DespatchAdvice") ?? throw new ProviderFault("İrsaliye içeriği yok.");
                    store.Add("uyumsoft-despatch", null, null, new XElement(XName.Get("DespatchAdvice", "urn:oasis:names:specification:ubl:schema:xsd:DespatchAdvice-2"), advice.Elements()).ToString(SaveOptions.DisableFormatting), "", "");
                }
                return Reply(true, null);
            case "GetOutboxInvoiceStatusWithLogs": case "GetInboxInvoiceStatusWithLogs":
                // Each matching stored invoice is reported as Approved with status and envelope
                // code 1300 in this stub, whatever was sent, whereas the live service reports the
                // state the document has actually reached; an id with no stored invoice yields no
                // entry rather than an error.
                return Reply(true, Ids("invoiceIds").SelectMany(id => store.Query("uyumsoft", d => d.Uuid == id)).Select(d => Element("InvoiceStatusWithLog",
                    new[] { Element("InvoiceId", d.Uuid), Element("Status", "Approved"), Element("StatusCode", "1300"), Element("EnvelopeStatusCode", "1300"), Element("Message", "Başarıyla tamamlandı") })));
            case "GetOutboxInvoiceData": case "GetInboxInvoiceData": case "GetOutboxInvoicePdf": case "GetInboxInvoicePdf":
            {
                var document = store.Query("uyumsoft", d => d.Uuid == Arg("invoiceId")?.Value).FirstOrDefault();
                return document == null ? Reply(false, null, "Fatura bulunamadı.") : Reply(true, Element("Data", Convert.ToBase64String(DocumentStore.Render(document, name.EndsWith("Pdf") ? "PDF" : "XML"))));
            }
            case "GetInboxInvoiceList":
            {
                var query = Arg("query");
                int Number(string key) => int.Parse(query?.Element(T + key)?.Value ?? "0", CultureInfo.InvariantCulture);
                DateTime? Date(string key) => string.IsNullOrEmpty(query?.Element(T + key)?.Value) ? null : DateTime.Parse(query.Element(T + key).Value, CultureInfo.InvariantCulture);
                var size = Math.Max(1, Number("PageSize"));
                var all = store.Query("uyumsoft", d => (Date("CreateStartDate") is not { } start || d.Received >= start) && (Date("CreateEndDate") is not { } end || d.Received <= end));
                var items = all.Skip(Number("PageIndex") * size).Take(size).Select(d => Element("InboxInvoiceListItem", new[] {
                    Element("InvoiceId", d.Uuid), Element("DocumentId", d.Id), Element("ExecutionDate", d.Field("IssueDate")),
                    Element("TargetTcknVkn", d.PartyId("AccountingSupplierParty")), Element("TargetTitle", d.PartyName("AccountingSupplierParty")),
                    Element("TypeCode", d.Field("InvoiceTypeCode")), Element("DocumentCurrencyCode", d.Field("DocumentCurrencyCode")),
                    Element("PayableAmount", d.Field("LegalMonetaryTotal", "PayableAmount")), Element("TaxExclusiveAmount", d.Field("LegalMonetaryTotal", "TaxExclusiveAmount")),
                    Element("TaxTotal", d.Field("TaxTotal", "TaxAmount")), Element("CreateDateUtc", d.Received.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss")) }));
                return Reply(true, new[] { Element("Items", items), Element("TotalPages", (all.Length + size - 1) / size) });
            }
            case "SendDocumentResponse":
                foreach (var response in Arg("responses")?.Elements(T + "DocumentResponseInfo") ?? [])
                {
                    var document = store.Query("uyumsoft", d => d.Uuid == response.Element(T + "InvoiceId")?.Value).FirstOrDefault();
                    if (document == null) return Reply(false, "false", "Fatura bulunamadı.");
                    document.Response = response.Element(T + "ResponseStatus")?.Value ?? "";
                    document.ResponseText = response.Element(T + "Reason")?.Value ?? "";
                }
                return Reply(true, "true");
            case "QueryDocumentResponseStatus":
                return Reply(true, Ids("invoiceIds").SelectMany(id => store.Query("uyumsoft", d => d.Uuid == id && d.Response.Length > 0)).Select(d => Element("DocumentResponseStatusInfo",
                    new[] { Element("InvoiceId", d.Uuid), Element("Status", d.Response), Element("StatusCode", d.Response == "Accepted" ? "KABUL" : "RED"), Element("Message", d.ResponseText) })));
        }
        throw new ProviderFault("Bilinmeyen işlem: " + name);
    }
}
