// Stand-in for the e-invoice providers' SOAP services the bridge (005_ObroTia) calls: Smart's
// InvoiceWS, QueryDocumentWS, EArchiveInvoiceWS, DespatchWS, QueryDespatchWS, EReceiptWS and
// EArchiveVoucherWS (credentials in the Username/Password HTTP headers), GİB's EFaturaPortType,
// EDM's EFaturaEDMPort and Uyumsoft's Integration and DespatchIntegration. One endpoint on
// 127.0.0.1 takes every service in SOAP 1.1 or 1.2; the body's first element names the operation,
// and the reply uses that element's namespace, the request's SOAP version and its character set.
// Also the provider's REST GİB user list (GET /edonusum/api/document/getGibUser), from the taxpayers
// registered by the documents sent: receivers' aliases as PK, senders' as GB.
using System.Text;
using System.Xml.Linq;

namespace EInvoiceProviders;

public static class ProviderStub
{
    static readonly XNamespace Soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Soap12 = "http://www.w3.org/2003/05/soap-envelope";

    public static void Main(string[] args) => Start(args.FirstOrDefault() ?? "http://127.0.0.1:5087").WaitForShutdown();

    /// <summary>Starts the stand-in on url (port 0 picks a free port); Address gives the bound address.</summary>
    public static WebApplication Start(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();
        var store = new DocumentStore();
        var smart = new SmartServices(store);
        var edm = new EdmService(store);
        var uyumsoft = new UyumsoftService(store);
        app.MapGet("/edonusum/api/document/getGibUser", (HttpContext http, string aliasType, string documentType, string identifier) =>
            string.IsNullOrEmpty(http.Request.Headers["username"]) || string.IsNullOrEmpty(http.Request.Headers["password"]) ? Results.Unauthorized()
            : Results.Json(new { isOk = true, gibUserList = store.Taxpayers(identifier, (documentType == "DespatchAdvice" ? "despatch" : "invoice") + (aliasType == "GB" ? "-sender" : ""))
                .Select(t => new { identifier = t.TaxId, alias = t.Alias, title = t.Title, type = aliasType, aliasCreationTime = t.Created.ToString("s") }) }));
        app.MapPost("/{**path}", async (HttpContext http) =>
        {
            XDocument request;
            try { request = await XDocument.LoadAsync(http.Request.Body, LoadOptions.None, http.RequestAborted); }
            catch (System.Xml.XmlException) { http.Response.StatusCode = 400; return; }
            var envelope = request.Root!.Name.Namespace;
            var operation = request.Root.Element(envelope + "Body")?.Elements().FirstOrDefault();
            if (operation == null || (envelope != Soap11 && envelope != Soap12)) { http.Response.StatusCode = 400; return; }
            XElement reply;
            try
            {
                var ns = operation.Name.NamespaceName;
                if (ns.EndsWith(".entegrator.com/"))
                {
                    // Smart takes its credentials as HTTP headers on every call.
                    if (string.IsNullOrEmpty(http.Request.Headers["Username"]) || string.IsNullOrEmpty(http.Request.Headers["Password"]))
                        throw new ProviderFault("Kullanıcı adı ve şifre başlıkları gerekli.");
                    reply = smart.Handle(operation);
                }
                // GİB identifies the caller by its client certificate, which this stand-in does not check.
                else if (operation.Name.LocalName is "getAppRespRequest" or "documentRequest") reply = smart.Gib(operation);
                else reply = operation.Name.LocalName.EndsWith("Request") ? edm.Handle(operation) : uyumsoft.Handle(operation);
            }
            catch (ProviderFault fault)
            {
                http.Response.StatusCode = 500;
                reply = envelope == Soap12
                    ? new XElement(Soap12 + "Fault", new XElement(Soap12 + "Code", new XElement(Soap12 + "Value", "s:Receiver")), new XElement(Soap12 + "Reason", new XElement(Soap12 + "Text", new XAttribute(XNamespace.Xml + "lang", "tr"), fault.Message)))
                    : new XElement(Soap11 + "Fault", new XElement("faultcode", "s:Server"), new XElement("faultstring", fault.Message));
            }
            var text = new XDocument(new XElement(envelope + "Envelope", new XAttribute(XNamespace.Xmlns + "s", envelope), new XElement(envelope + "Body", reply))).ToString(SaveOptions.DisableFormatting);
            // The reply is written in the character set the caller wrote its request in.
            var unicode = http.Request.ContentType?.Contains("utf-16", StringComparison.OrdinalIgnoreCase) == true;
            http.Response.ContentType = (envelope == Soap12 ? "application/soap+xml" : "text/xml") + (unicode ? "; charset=utf-16" : "; charset=utf-8");
            await http.Response.Body.WriteAsync((unicode ? Encoding.Unicode : Encoding.UTF8).GetBytes(text), http.RequestAborted);
        });
        app.Start();
        return app;
    }

    public static string Address(this WebApplication app) => app.Urls.First();
}

/// <summary>A provider-side refusal, sent back as a SOAP fault.</summary>
public sealed class ProviderFault(string message) : Exception(message);
