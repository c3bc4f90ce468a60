// Stand-in for EDM's EFaturaEDMPort (SOAP 1.1): Login hands out a session that every later call
// must carry; invoices sent are kept and returned by GetInvoice and GetInvoiceStatus.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace EInvoiceProviders;

public sealed class EdmService(DocumentStore store)
{
    readonly ConcurrentDictionary<string, string> sessions = new();

    public XElement Handle(XElement request)
    {
        var Ns = request.Name.Namespace;
        string Value(XElement parent, string name) => parent?.Element(name)?.Value ?? "";
        XElement Return() => new("REQUEST_RETURN", new XElement("RETURN_CODE", 0));
        if (request.Name.LocalName == "LoginRequest")
        {
            // Any non-empty user name and password open a session here, since the stub keeps no
            // accounts; the real EDM login refuses wrong credentials.
            if (Value(request, "USER_NAME").Length == 0 || Value(request, "PASSWORD").Length == 0) throw new ProviderFault("Kullanıcı adı veya şifre hatalı.");
            var session = Guid.NewGuid().ToString("N");
            sessions[session] = Value(request, "USER_NAME");
            return new XElement(Ns + "LoginResponse", new XElement("SESSION_ID", session));
        }
        if (!sessions.ContainsKey(Value(request.Element("REQUEST_HEADER"), "SESSION_ID"))) throw new ProviderFault("Oturum geçersiz.");
        switch (request.Name.LocalName)
        {
            case "SendInvoiceRequest":
                foreach (var invoice in request.Elements("INVOICE"))
                {
                    var xml = Encoding.UTF8.GetString(Convert.FromBase64String(Value(invoice, "CONTENT")));
                    var document = store.Add("edm", (string)invoice.Attribute("UUID"), (string)invoice.Attribute("ID"), xml, (string)request.Element("SENDER")?.Attribute("alias"), (string)request.Element("RECEIVER")?.Attribute("alias"));
                    store.Register((string)request.Element("RECEIVER")?.Attribute("vkn"), document.Receiver, "invoice", document.PartyName("AccountingCustomerParty"));
                }
                return new XElement(Ns + "SendInvoiceResponse", Return());
            case "GetInvoiceStatusRequest":
            {
                var document = Find(request.Element("INVOICE"));
                // Every stored invoice reports SUCCEED and GİB code 1300 here, whatever became of
                // it; the real service reports the invoice's actual processing state.
                return new XElement(Ns + "GetInvoiceStatusResponse", new XElement("INVOICE_STATUS",
                    new XElement("STATUS", "SUCCEED"), new XElement("STATUS_DESCRIPTION", "Fatura alıcıya iletildi."),
                    new XElement("GIB_STATUS_CODE", "1300"), new XElement("GIB_STATUS_DESCRIPTION", "BAŞARIYLA TAMAMLANDI"),
                    new XElement("RESPONSE_CODE", document.Response), new XElement("RESPONSE_DESCRIPTION", document.ResponseText)));
            }
            case "SendInvoiceResponseWithServerSignRequest":
            {
                var invoices = request.Elements("INVOICE").ToArray();
                var descriptions = request.Elements("DESCRIPTION").Select(e => e.Value).ToArray();
                for (var i = 0; i < invoices.Length; i++)
                {
                    var document = Find(invoices[i]);
                    if (document.Response.Length > 0) throw new ProviderFault("Faturaya daha önce yanıt verildi: " + document.Uuid);
                    document.Response = Value(request, "STATUS");
                    document.ResponseText = i < descriptions.Length ? descriptions[i] : "";
                }
                return new XElement(Ns + "SendInvoiceResponseWithServerSignResponse", Return());
            }
            case "GetInvoiceRequest":
            {
                var key = request.Element("INVOICE_SEARCH_KEY");
                string Key(string name) => Value(key, name);
                var limit = Key("LIMIT").Length > 0 ? int.Parse(Key("LIMIT"), CultureInfo.InvariantCulture) : int.MaxValue;
                // Invoices sent through the stand-in are both the sender's outbox and the receiver's inbox.
                var found = store.Query("edm", d => (Key("UUID").Length == 0 || d.Uuid == Key("UUID")) && (Key("ID").Length == 0 || d.Id == Key("ID")) &&
                    (Key("CR_START_DATE").Length == 0 || d.Received >= DateTime.Parse(Key("CR_START_DATE"), CultureInfo.InvariantCulture)) &&
                    (Key("CR_END_DATE").Length == 0 || d.Received <= DateTime.Parse(Key("CR_END_DATE"), CultureInfo.InvariantCulture))).Take(limit);
                var format = Value(request, "INVOICE_CONTENT_TYPE") == "PDF" ? "PDF" : "ZIP";
                return new XElement(Ns + "GetInvoiceResponse", found.Select(d => new XElement("INVOICE", new XAttribute("UUID", d.Uuid), new XAttribute("ID", d.Id),
                    new XElement("HEADER", new XElement("SENDER", d.PartyId("AccountingSupplierParty")), new XElement("RECEIVER", d.PartyId("AccountingCustomerParty")),
                        new XElement("FROM", d.Sender), new XElement("TO", d.Receiver), new XElement("SUPPLIER", d.PartyName("AccountingSupplierParty")),
                        new XElement("CUSTOMER", d.PartyName("AccountingCustomerParty")), new XElement("PROFILEID", d.Field("ProfileID")),
                        new XElement("ISSUE_DATE", d.Field("IssueDate")), new XElement("INVOICE_TYPE", d.Field("InvoiceTypeCode")),
                        new XElement("CURRENCY", d.Field("DocumentCurrencyCode")), new XElement("PAYABLE_AMOUNT", d.Field("LegalMonetaryTotal", "PayableAmount")),
                        new XElement("EARCHIVE", d.Field("ProfileID") == "EARSIVFATURA" ? "Y" : "N"), new XElement("CDATE", d.Received.ToString("yyyy-MM-ddTHH:mm:ss")),
                        new XElement("ENVELOPE_IDENTIFIER", d.EnvelopeUuid)),
                    Value(request, "HEADER_ONLY") == "Y" ? null : new XElement("CONTENT", Convert.ToBase64String(DocumentStore.Render(d, format))))));
            }
            case "CheckUserRequest":
            {
                var users = store.Taxpayers(Value(request.Element("USER"), "IDENTIFIER"), "invoice");
                return new XElement(Ns + "CheckUserResponse", users.Select(u => new XElement("USER", new XElement("IDENTIFIER", u.TaxId), new XElement("ALIAS", u.Alias),
                    new XElement("TITLE", u.Title), new XElement("TYPE", "OZEL"), new XElement("UNIT", "PK"), new XElement("ALIAS_CREATION_TIME", u.Created.ToString("yyyy-MM-ddTHH:mm:ss")))));
            }
        }
        throw new ProviderFault("Bilinmeyen işlem: " + request.Name.LocalName);
    }

    StoredDocument Find(XElement invoice) =>
        store.Query("edm", d => d.Uuid == (string)invoice?.Attribute("UUID")).FirstOrDefault() ?? throw new ProviderFault("Fatura bulunamadı.");
}
