/*
 * Looks up a taxpayer through a SOAP web service on behalf of a signed-in user. The license key
 * comes from a session claim and is resolved against WebSoapLicenseStore to the stored license id.
 * That id is sent with the tax number and credentials in a SOAP envelope, and the reply is parsed
 * into a map of names to values. Transport, timeout and malformed-reply failures become
 * CardRuleException with 503, while missing session data or an unsuccessful reply gives 409.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Security.Claims;
using System.Xml;
using System.Xml.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class ErpTaxpayerClient
{
    internal static readonly Uri ServiceUri = new("http://taxpayer-service.example/VknoService.asmx");

    /// <summary>
    /// Unauthenticated users get ErpAccessDeniedException, and an authenticated session without a
    /// non-blank webLicenseId claim gets a 409.
    /// </summary>
    internal static string LicenseKey(ClaimsPrincipal user)
    {
        if (user.Identity?.IsAuthenticated != true) throw new ErpAccessDeniedException();
        var id = user.FindFirst("webLicenseId")?.Value;
        if (string.IsNullOrWhiteSpace(id))
            throw new CardRuleException("Mükellef servis kimliği oturumda bulunamadı. Yeniden giriş yapın.", 409);
        return id!;
    }

    internal static async Task<string> ServiceLicenseKey(ClaimsPrincipal principal, WebSoapLicenseStore states, CancellationToken ct)
    {
        var handle = LicenseKey(principal);
        var state = await states.Read(handle, ct);
        // The claim may hold either the license id itself or the value WebSoapLicenseStore.Handle
        // derives from it. Any other value, or no stored state, is rejected, and the stored id is
        // what goes to the service.
        if (state is null || (handle != state.LicenseId &&
                !string.Equals(handle, WebSoapLicenseStore.Handle(state.LicenseId),
                    StringComparison.Ordinal)))
        {
            throw new CardRuleException(
                "TÜRMOB sorgusu için yerel kurulum lisansı okunamadı. Yeniden giriş yapın.", 409);
        }
        return state.LicenseId;
    }

    internal static async Task<Dictionary<string, string>> Query(Uri uri, string license, string tax, string actor, string company, string user, string secret, CancellationToken ct, HttpMessageHandler? transport = null)
    {
        var tns = (XNamespace)"http://tempuri.org/";
        var env = (XNamespace)"http://schemas.xmlsoap.org/soap/envelope/";
        var query = new XElement(tns + "TurmobMukellefSorgusuweb",
            new XElement(tns + "LisansKey", license),
            new XElement(tns + "TckVergiNo", tax),
            new XElement(tns + "KullaniciAdi", actor + " · Web App"),
            new XElement(tns + "SirketAdi", company),
            new XElement(tns + "MuhasebeciTckno", user),
            new XElement(tns + "MuhasebeciSecretKey", secret));
        var envelope = new XDocument(new XElement(env + "Envelope",
            new XElement(env + "Body", query)));
        // Whichever handler is used, including one passed in, is disposed on return. Redirects are
        // not followed, and the client allows 30 seconds and buffers at most 1 MiB of response.
        using var handler = transport ?? new HttpClientHandler { AllowAutoRedirect = false };
        using var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30),
            MaxResponseContentBufferSize = 1024 * 1024
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
        };
        request.Headers.Add("SOAPAction", "\"http://tempuri.org/TurmobMukellefSorgusuweb\"");
        try
        {
            using var response = await http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            using var stream = new MemoryStream(bytes);
            using var reader = IncomingInvoiceUbl.Reader(stream);
            // The license, user and secret are passed on so that Parse can mask them in any error
            // text the service echoes back.
            return Parse(XDocument.Load(reader), license, user, secret);
        }
        catch (HttpRequestException exception)
        {
            // Non-success status codes arrive here from EnsureSuccessStatusCode with StatusCode
            // set, which selects the HTTP status message.
            var message = exception.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError => "Mükellef servisinin adresi çözümlenemedi.",
                HttpRequestError.SecureConnectionError => "Mükellef servisinin HTTPS sertifikası doğrulanamadı.",
                _ => exception.StatusCode is { } status
                    ? $"Mükellef servisi HTTP {(int)status} yanıtı verdi."
                    : "Mükellef servisine bağlantı kurulamadı."
            };
            throw new CardRuleException(message, 503);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new CardRuleException("Mükellef sorgusu zaman aşımına uğradı.", 503);
        }
        catch (XmlException)
        {
            throw new CardRuleException("Mükellef servisi geçersiz yanıt döndürdü.", 503);
        }
    }

    internal static Dictionary<string, string> Parse(XDocument document, params string[] sensitiveValues)
    {
        XNamespace ns = "http://tempuri.org/";
        var root = document.Descendants(ns + "TurmobMukellefSorgu").FirstOrDefault()
                   ?? throw new CardRuleException("Mükellef servisi sorgu kaydı döndürmedi. Daha sonra yeniden deneyiniz.", 409);
        var success = root.Element(ns + "Basarili")?.Value.Trim();
        // Basarili must trim to exactly "true" or "1", so anything else, including a missing
        // element, counts as failure.
        if (success is not ("true" or "1"))
        {
            var safeMessage = root.Element(ns + "durum")?.Value.Trim() ?? string.Empty;
            // Each non-empty sensitive value is masked case-insensitively in both raw and
            // HTML-encoded form. Control characters are then stripped and the text is cut to 500
            // characters.
            foreach (var sensitive in sensitiveValues.Where(v => !string.IsNullOrEmpty(v)))
            {
                safeMessage = safeMessage.Replace(sensitive, "[gizlendi]", StringComparison.OrdinalIgnoreCase);
                safeMessage = safeMessage.Replace(WebUtility.HtmlEncode(sensitive), "[gizlendi]",
                    StringComparison.OrdinalIgnoreCase);
            }
            safeMessage = new string(safeMessage.Where(c => !char.IsControl(c)).Take(500).ToArray());
            throw new CardRuleException(string.IsNullOrWhiteSpace(safeMessage)
                ? "Mükellef sorgulanamadı. Servis başarılı sonuç veya hata açıklaması döndürmedi."
                : "Mükellef sorgulanamadı. Servis açıklaması: " + safeMessage, 409);
        }
        // Keys are the local names of the child elements, and duplicate names make ToDictionary
        // throw.
        return root.Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
    }
}
