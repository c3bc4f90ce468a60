using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

/// <summary>
/// What the server sends the licence centre: the licence, the identities it runs on, whether the
/// check is forced (activation) and the ERP user asking.
/// </summary>
internal sealed record WebLicenseCheckRequest(string LicenseId, string ServerIdentity, string SqlIdentity, bool Force, string? ErpUser);

/// <summary>
/// The centre's answer: Durum AKTIF allows use.
/// </summary>
internal sealed record WebLicenseCheckResponse(string Durum, int KullaniciSayisi, DateTimeOffset? BitisTarihi, int? Paket,
    string[] EkModuller, int? MobilKullaniciSayisi);

internal sealed record LicenseInformation(string? CustomerName, string? VersionUpdateEnd);

/// <summary>
/// The SOAP client of the licence centre at Licensing:AuthorityUrl (namespace
/// Licensing:SoapNamespace), through the "licensing" HttpClient. Each method's result is a JSON
/// object in its &lt;MethodResult&gt; element.
/// </summary>
internal sealed class WebLicenseSoapClient(IConfiguration configuration, IHttpClientFactory clients)
{
    XNamespace Namespace => configuration["Licensing:SoapNamespace"] ?? "http://tempuri.org/";

    /// <summary>
    /// The SOAP Body of a response, read without DTDs and at most maxCharacters long.
    /// </summary>
    internal static XElement ResponseBody(string xml, long maxCharacters)
    {
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
            { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = maxCharacters });
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        return XDocument.Load(reader).Root?.Element(soap + "Body") ?? throw new InvalidDataException("Lisans merkezi yanıtı geçersiz.");
    }

    async Task<JsonObject> Call(string method, object input, CancellationToken ct)
    {
        if (WebServerLicense.ConfigurationProblem(configuration, "installation-pending") is { } problem) throw new InvalidOperationException(problem);
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", ns = Namespace;
        var envelope = new XElement(soap + "Envelope", new XElement(soap + "Body",
            new XElement(ns + method, new XElement(ns + "request", JsonSerializer.Serialize(input)))));
        using var request = new HttpRequestMessage(HttpMethod.Post, configuration["Licensing:AuthorityUrl"])
            { Content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml") };
        request.Headers.Add("SOAPAction", "\"" + ns.NamespaceName.TrimEnd('/') + "/" + method + "\"");
        using var response = await clients.CreateClient("licensing").SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("Lisans merkezi isteği reddetti: " + (int)response.StatusCode);
        var result = ResponseBody(await response.Content.ReadAsStringAsync(ct), 32768)
            .Element(ns + method + "Response")?.Element(ns + method + "Result")?.Value;
        return JsonNode.Parse(result ?? "") as JsonObject ?? throw new InvalidDataException("Lisans merkezi yanıtı geçersiz.");
    }

    internal async Task<WebLicenseCheckResponse> Check(WebLicenseCheckRequest request, CancellationToken ct)
    {
        var r = await Call("LicenseCheck", request, ct);
        return new((string?)r["durum"] ?? throw new InvalidDataException("Lisans durumu eksik."), (int?)r["kullaniciSayisi"] ?? 0,
            DateTimeOffset.TryParse((string?)r["bitisTarihi"], out var end) ? end : null, (int?)r["paket"],
            r["ekModuller"]?.AsArray().Select(m => (string)m!).ToArray() ?? [], (int?)r["mobilKullaniciSayisi"]);
    }

    /// <summary>
    /// Signs in to the licence centre with a centre account; the answer's ok says whether it was
    /// accepted, message why not.
    /// </summary>
    internal Task<JsonObject> CenterLogin(string userName, string password, CancellationToken ct) =>
        Call("CenterLogin", new { userName, password }, ct);

    internal async Task<LicenseInformation> Information(string licenseId, CancellationToken ct, bool version)
    {
        var r = await Call("LicenseInformation", new { licenseId, version }, ct);
        return new((string?)r["customerName"], (string?)r["versionUpdateEnd"]);
    }
}

/// <summary>
/// The identities a licence is bound to: this server (a hash of its machine name) and its SQL
/// instance and database (the installation's binding hash).
/// </summary>
internal sealed class WebLicenseServerInfo(WebServerLicenseStore installation)
{
    internal async Task<(string Server, string Sql)> Identity(CancellationToken ct) =>
        (Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()))),
            await installation.Binding(ct));

    internal Task<WebLicenseCheckRequest> Request(string id, string server, string sql, bool force, string? erpUser, CancellationToken ct) =>
        Task.FromResult(new WebLicenseCheckRequest(id, server, sql, force, erpUser));
}
