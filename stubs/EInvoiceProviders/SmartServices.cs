// Stand-in for Smart's services (InvoiceWS, QueryDocumentWS, EArchiveInvoiceWS,
// DespatchWS, QueryDespatchWS, EReceiptWS, EArchiveVoucherWS) and GİB's EFaturaPortType: the
// operations the bridge calls, answered from the DocumentStore.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace EInvoiceProviders;

public sealed class SmartServices(DocumentStore store)
{
    const string Invoice = "http://invoiceservice.entegrator.com/", Archive = "http://earchiveinvoiceservice.entegrator.com/",
        QueryDocument = "http://querydocumentservice.entegrator.com/", Despatch = "http://despatchservice.entegrator.com/",
        QueryDespatch = "http://querydespatchservice.entegrator.com/", Receipt = "http://ereceiptservice.entegrator.com/",
        Voucher = "http://earchivevoucherservice.entegrator.com/";
    static readonly XNamespace Ubl = "urn:oasis:names:specification:ubl:schema:xsd:ApplicationResponse-2",
        Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2", Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    readonly ConcurrentDictionary<string, (byte[] Data, string Code, string Text)> envelopes = new();

    public XElement Handle(XElement operation)
    {
        var ns = operation.Name.Namespace;
        var name = operation.Name.LocalName;
        string Arg(string key) => operation.Elements().FirstOrDefault(e => e.Name.LocalName == key)?.Value ?? "";
        XElement Reply(params object[] returns) => new(ns + ((name.EndsWith("Request") ? name[..^7] : name) + "Response"), returns);
        XElement Return(params object[] fields) => new(ns + "return", fields);
        var family = ns.NamespaceName switch { Invoice or QueryDocument => "invoice", Archive => "earchive", Despatch => "despatch", Receipt => "receipt", Voucher => "voucher", _ => "" };
        switch (name)
        {
            case "sendInvoice": case "sendDespatch": case "updateDespatch": case "sendReceipt": case "updateReceipt": case "sendMMRequest": case "updateMMRequest":
                return Reply(operation.Elements().Where(e => e.Name.LocalName == "documents").Select(d => Return(Send(family, d, name.StartsWith("update")))).ToArray());
            case "controlInvoiceXML": return Reply(Return(Check(Arg("invoiceXML"), "Invoice")));
            case "controlDespatchXML": return Reply(Return(Check(Arg("despatchXML"), "DespatchAdvice")));
            case "controlXmlMmRequest": return Reply(Return(Check(Arg("voucherXML"), null)));
            case "sendAppResponse":
            {
                var document = store.Single("invoice", Arg("documentUUID"));
                document.Response = Arg("response");
                document.ResponseText = Arg("explanation");
                return Reply(Return(new XElement("code", "000"), new XElement("explanation", "Uygulama yanıtı alındı.")));
            }
            case "cancelInvoice": case "cancelMMRequest":
            {
                var document = store.Single(family, Arg(name == "cancelInvoice" ? "invoiceUuid" : "voucherUuid"));
                if (document.Cancelled) return Reply(Return(new XElement("code", "110"), new XElement("explanation", "Belge zaten iptal edilmiş.")));
                document.Cancelled = true;
                document.CancelReason = Arg("cancelReason");
                return Reply(Return(new XElement("code", "000"), new XElement("explanation", "Belge iptal edildi.")));
            }
            case "QueryInvoice": case "QueryOutboxDocument": case "QueryInboxDocument": case "QueryReceipt": case "QueryVouchersRequest":
            {
                if (Arg("paramType") != "Document_UUID") throw new ProviderFault("Desteklenmeyen sorgu tipi: " + Arg("paramType"));
                return Reply(Return(Documents(store.Query(family, d => d.Uuid == Arg("parameter")), Arg("withXML"))));
            }
            case "QueryInvoicesWithDocumentDate": case "QueryInvoicesWithReceivedDate":
            case "QueryOutboxDocumentsWithDocumentDate": case "QueryOutboxDocumentsWithReceivedDate":
            case "QueryInboxDocumentsWithDocumentDate": case "QueryInboxDocumentsWithReceivedDate":
                return Reply(Return(Documents(store.Query(family, d => DocumentStore.InWindow(d, Arg("startDate"), Arg("endDate"))), Arg("withXML"))));
            case "QueryUsers":
            {
                var users = store.Taxpayers(Arg("vkn_tckn"), ns == QueryDespatch ? "despatch" : "invoice");
                return Reply(Return(new XElement("queryState", 0), users.Select(u => new XElement("users", new XElement("etiket", u.Alias), new XElement("vkn_tckn", u.TaxId), new XElement("tip", "PK")))));
            }
            case "isEFaturaUser":
            {
                var users = store.Taxpayers(Arg("vknTckn"), "invoice");
                return Reply(Return(new XElement("userCount", users.Length), users.Select(u => new XElement("users", new XElement("etiket", u.Alias), new XElement("vkn_tckn", u.TaxId), new XElement("tip", "PK")))));
            }
            case "getCustomerCreditCount":
                return Reply(Return(new XElement("remainCredit", store.RemainingCredits(Arg("vkn_tckn"), family == "despatch" ? ["despatch"] : ["invoice", "earchive"]))));
        }
        throw new ProviderFault("Bilinmeyen işlem: " + name);
    }

    XElement[] Send(string family, XElement input, bool update)
    {
        string Field(string key) => input.Elements().FirstOrDefault(e => e.Name.LocalName == key)?.Value ?? "";
        try
        {
            store.Add(family, Field("documentUUID"), Field("documentId"), Field("xmlContent"), Field("sourceUrn"), Field("destinationUrn"), update);
            return [new XElement("code", "000"), new XElement("explanation", update ? "Belge güncellendi." : "Belge alındı.")];
        }
        catch (Exception error) when (error is ProviderFault or XmlException)
        {
            return [new XElement("code", "100"), new XElement("explanation", "Belge alınmadı."), new XElement("cause", error.Message)];
        }
    }

    /// <summary>
    /// Only the root element's name and the presence of a UUID are checked here; the provider's
    /// control validates the whole document, so XML that passes here can still be refused there.
    /// </summary>
    static XElement[] Check(string xml, string root)
    {
        try
        {
            var document = XDocument.Parse(xml).Root!;
            if (root != null && document.Name.LocalName != root) return [new XElement("code", "110"), new XElement("explanation", "Belge kökü " + root + " değil."), new XElement("cause", document.Name.LocalName)];
            if (DocumentStore.Find(document, "UUID") == null) return [new XElement("code", "110"), new XElement("explanation", "Belgede UUID yok.")];
            return [new XElement("code", "000"), new XElement("explanation", "Belge geçerli.")];
        }
        catch (XmlException error) { return [new XElement("code", "100"), new XElement("explanation", "XML okunamadı."), new XElement("cause", error.Message)]; }
    }

    /// <summary>
    /// Every document reports state 1300 with a fixed explanation here, where the provider's query
    /// reports each document's actual processing state.
    /// </summary>
    static object[] Documents(StoredDocument[] documents, string withXML) =>
    [
        new XElement("documentsCount", documents.Length), new XElement("stateExplanation", "Sorgulama başarılı."),
        documents.Select(d => new XElement("documents",
            new XElement("document_uuid", d.Uuid), new XElement("document_id", d.Id),
            withXML is "NONE" or "" ? null : new XElement("document_content", Convert.ToBase64String(DocumentStore.Render(d, withXML))),
            new XElement("document_issue_date", d.Field("IssueDate")), new XElement("document_type_code", d.Field("InvoiceTypeCode")),
            new XElement("document_profile", d.Field("ProfileID")), new XElement("currency_code", d.Field("DocumentCurrencyCode")),
            new XElement("invoice_total", d.Field("LegalMonetaryTotal", "PayableAmount")),
            new XElement("taxExlusiveAmount", d.Field("LegalMonetaryTotal", "TaxExclusiveAmount")),
            new XElement("taxInclusiveAmount", d.Field("LegalMonetaryTotal", "TaxInclusiveAmount")),
            new XElement("source_id", d.PartyId("AccountingSupplierParty")), new XElement("source_title", d.PartyName("AccountingSupplierParty")),
            new XElement("source_urn", d.Sender), new XElement("destination_title", d.PartyName("AccountingCustomerParty")),
            new XElement("envelope_uuid", d.EnvelopeUuid), new XElement("system_creation_time", d.Received.ToString("yyyy-MM-ddTHH:mm:ss")),
            new XElement("state_code", "1300"), new XElement("state_explanation", "Başarıyla tamamlandı"),
            new XElement("response_code", d.Response), new XElement("response_status_description", d.ResponseText),
            new XElement("cancelled", d.Cancelled ? "1" : "0"))),
    ];

    /// <summary>GİB takes an envelope (zipped or plain XML), answers its MD5 hash and later its
    /// processing result as an ApplicationResponse.</summary>
    public XElement Gib(XElement operation)
    {
        var ns = operation.Name.Namespace;
        if (operation.Name.LocalName == "documentRequest")
        {
            var data = Convert.FromBase64String(operation.Element("binaryData")?.Value ?? "");
            var fileName = operation.Element("fileName")?.Value ?? "";
            string identifier = null;
            try
            {
                var xml = data;
                if (data.Length > 1 && data[0] == 'P' && data[1] == 'K')
                    using (var zip = new ZipArchive(new MemoryStream(data)))
                    using (var entry = new MemoryStream()) { zip.Entries[0].Open().CopyTo(entry); xml = entry.ToArray(); }
                var root = XDocument.Load(new MemoryStream(xml)).Root!;
                identifier = root.Descendants().FirstOrDefault(e => e.Name.LocalName is "InstanceIdentifier" or "UUID")?.Value;
            }
            catch (Exception error) when (error is XmlException or InvalidDataException or ArgumentOutOfRangeException) { }
            // The outcome rests only on whether the XML reads and holds an identifier (1300, else
            // 1160); the GİB system also validates the envelope's content and signatures before it
            // answers.
            envelopes[identifier ?? Path.GetFileNameWithoutExtension(fileName)] = identifier == null ? (data, "1160", "ZARF OKUNAMADI") : (data, "1300", "BAŞARIYLA TAMAMLANDI");
            return new XElement(ns + "documentResponse", new XElement("msg", "Zarf alındı."), new XElement("hash", Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant()));
        }
        if (operation.Name.LocalName == "getAppRespRequest")
        {
            var identifier = operation.Element("instanceIdentifier")?.Value ?? "";
            if (!envelopes.TryGetValue(identifier, out var envelope)) throw new ProviderFault("Zarf bulunamadı: " + identifier);
            var response = new XElement(Ubl + "ApplicationResponse", new XAttribute(XNamespace.Xmlns + "cac", Cac), new XAttribute(XNamespace.Xmlns + "cbc", Cbc),
                new XElement(Cbc + "UUID", Guid.NewGuid()), new XElement(Cbc + "IssueDate", DateTime.Now.ToString("yyyy-MM-dd")),
                new XElement(Cac + "DocumentResponse", new XElement(Cac + "Response", new XElement(Cbc + "ReferenceID", identifier), new XElement(Cbc + "ResponseCode", envelope.Code), new XElement(Cbc + "Description", envelope.Text))));
            return new XElement(ns + "getAppRespResponse", new XElement("applicationResponse", response.ToString(SaveOptions.DisableFormatting)));
        }
        throw new ProviderFault("Bilinmeyen işlem: " + operation.Name.LocalName);
    }
}
