/*
 * Sends requests to a central AI service as SOAP calls over HTTPS and returns the JSON object
 * carried in the SOAP result. Call builds the envelope from the license id and an optional JSON
 * payload. It posts the envelope through a named HttpClient and turns failures into
 * CardRuleException with a 409 or 503 status. When the service rejects a chat request that carries
 * more than three tools, Call retries once with the payload cut down by LegacyPayload and then
 * sets legacyTools. After that, every later chat request on the same instance is cut down before
 * sending, and CompatibilityNotice becomes non-null.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class AllevikAiCenterClient
{
    private readonly WebServerLicense license;
    private readonly IConfiguration config;
    private readonly IHttpClientFactory clients;
    /// <summary>
    /// Starts false and is only ever set to true, after a fallback retry in Call returns. Nothing
    /// resets it for the life of this instance.
    /// </summary>
    private bool legacyTools;

    public AllevikAiCenterClient(IConfiguration config, IHttpClientFactory clients, WebServerLicense license)
    {
        this.config = config;
        this.clients = clients;
        this.license = license;
    }

    /// <summary>
    /// Returns the warning text only after a fallback has set legacyTools; otherwise null.
    /// </summary>
    internal string? CompatibilityNotice => legacyTools
        ? "Merkez AI temel araçlarla uyumluluk modunda çalıştı. Yeni stok ve dinamik satış/alım araçları için merkez servisin güncel DLL'i yayımlanmalıdır."
        : null;

    /// <summary>
    /// Deep-clones the payload so the caller's object is left untouched. It keeps only the tools
    /// named find_screens, customer_balances and open_screen, and appends a note to the
    /// instructions saying only those three may be used. It throws InvalidDataException if tools is
    /// missing or not an array, or if the three names are not each present exactly once. For
    /// example, find_screens twice plus open_screen gives three selected tools but only two
    /// distinct names, so it throws.
    /// </summary>
    internal static JsonObject LegacyPayload(JsonObject payload)
    {
        var result = payload.DeepClone().AsObject();
        string[] core = ["find_screens", "customer_balances", "open_screen"];
        var tools = result["tools"] as JsonArray ?? throw new InvalidDataException();
        var selected = tools.OfType<JsonObject>()
            .Where(t => core.Contains(t["name"]?.GetValue<string>())).ToArray();
        if (selected.Length != core.Length ||
            selected.Select(t => t["name"]!.GetValue<string>()).Distinct().Count() != core.Length) throw new InvalidDataException();
        // Clones each kept tool again because a JsonNode can belong to only one parent, and these
        // still sit in the cloned tools array.
        result["tools"] = new JsonArray(selected.Select(t => (JsonNode?)t.DeepClone()).ToArray());
        result["instructions"] = result["instructions"]?.GetValue<string>()
        + "\nMerkez uyumluluk modu: bu istekte yalnız find_screens, customer_balances, open_screen araçları kullanılabilir. " +
        "material_stocks ve dynamic_trade_report kullanılamaz. Kullanıcı stok veya dinamik satış/alım verisi isterse bu merkez " +
        "sürümünün araçları kabul etmediğini ve merkez servis güncellemesi gerektiğini belirt; yetkisizlik veya veri bulunamadı " +
        "diye açıklama, başka veri sorgusuyla ikame etme.";
        return result;
    }

    internal static Uri Endpoint(IConfiguration config)
    {
        // Rejects a missing or relative URL, one carrying user info, or any scheme other than
        // https, all with status 409.
        if (!Uri.TryCreate(config["Licensing:AuthorityUrl"], UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.Scheme != "https")
            throw new CardRuleException("Allevik AI için mevcut lisans servisi adresinde HTTPS bağlantısı gereklidir.", 409);
        return uri;
    }

    internal async Task<JsonObject> Call(string method, JsonObject? payload, CancellationToken ct)
    {
        // Once a fallback has happened, later chat requests go out in the reduced shape directly.
        if (legacyTools && method == "WebPlatformAiYanit" && payload is not null)
            payload = LegacyPayload(payload);
        // A blank license id stops the call with 409 before any request is built.
        var id = await license.LicenseId(ct);
        if (string.IsNullOrWhiteSpace(id))
            throw new CardRuleException("Allevik AI için merkez müşteri bağlantısı kurulmamış.", 409);
        var uri = Endpoint(config);
        XNamespace ns = config["Licensing:SoapNamespace"] ?? "http://tempuri.org/";
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        var values = new List<XElement> { new(ns + "LisansKey", id) };
        if (payload is not null) values.Add(new(ns + "IstekJson", payload.ToJsonString()));
        var envelope = new XDocument(new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(ns + method, values))));
        using var request = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
        };
        // The trailing slash is trimmed so it is not doubled; a namespace of urn:a/ with method M
        // gives the quoted value urn:a/M.
        request.Headers.Add("SOAPAction", "\"" + ns.NamespaceName.TrimEnd('/') + "/" + method + "\"");
        using var response = await clients.CreateClient("allevik-ai-center").SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new CardRuleException("Allevik AI merkezine erişilemiyor. Bağlantıyı ve merkez AI kurulumunu kontrol edin.", 503);
        // Looks for methodResponse/methodResult in namespace ns inside the body returned by
        // ResponseBody, called with a 1048576 limit. A missing element leaves parsed null, which
        // becomes an empty object and then fails the ok check below with the default message.
        var parsed = WebLicenseSoapClient.ResponseBody(await response.Content.ReadAsStringAsync(ct), 1048576)
            .Element(ns + method + "Response")?.Element(ns + method + "Result")?.Value;
        var result = JsonNode.Parse(parsed ?? "{}") as JsonObject ?? throw new InvalidDataException();
        // The fallback applies only to the chat method, only to codes request or request_tools,
        // and only when more than three tools were sent. The retry payload holds exactly three
        // tools, so the recursive call cannot take this branch again.
        if (result["ok"]?.GetValue<bool>() != true
            && result["code"]?.GetValue<string>() is "request" or "request_tools"
            && method == "WebPlatformAiYanit" && payload?["tools"] is JsonArray tools && tools.Count > 3)
        {
            var previousShapeResult = await Call(method, LegacyPayload(payload), ct);
            // Set only after the retry returns, so a retry that throws leaves the flag unchanged.
            legacyTools = true;
            return previousShapeResult;
        }
        // A failed result becomes 409 when its code is quota and 503 for every other code, using
        // the service's message when one is given.
        if (result["ok"]?.GetValue<bool>() != true)
            throw new CardRuleException(result["message"]?.GetValue<string>() ?? "Allevik AI işlemi tamamlanamadı.",
                result["code"]?.GetValue<string>() == "quota" ? 409 : 503);
        return result;
    }
}
