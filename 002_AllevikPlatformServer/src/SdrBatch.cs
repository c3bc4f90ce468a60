namespace Allevik.Platform.Server;

using System.Xml.Linq;

/// <summary>
/// Bir SDR transfer çağrısının SOAP gövdesi — ListName, ItemType ve alanlarıyla
/// birlikte satırlar taşır.
/// </summary>
internal sealed record SdrBatch(
    string Operation,
    string ListName,
    string ItemType,
    List<Dictionary<string, object>> Rows,
    string Label);

/// <summary>
/// Açılım SDR'a SOAP üzerinden giriş (Login) ve transfer yapan istemci.
/// Her çağrı: Transfer0/1 → TransferComplete.
/// </summary>
internal sealed class SdrClient
{
    /// <summary>
    /// Used when no other address is given; each call posts to this address.
    /// </summary>
    internal const string DefaultAddress = "http://bys.acilimsoft.com/SDR_Services.asmx";
    private static readonly XNamespace Ns = IntegrationSoapClient.Ns;

    private sealed class LoginReply
    {
        public bool Successful { get; set; }
        public string? Code { get; set; }
    }

    /// <summary>
    /// All calls go through this client, so every request shares IntegrationSoapClient.Ns.
    /// </summary>
    private IntegrationSoapClient soap;
    private string address;
    private string user;
    private string password;
    /// <summary>
    /// Empty until Login succeeds. Transfer and Complete send it as loginId unchanged, so Login
    /// must run first.
    /// </summary>
    private string token = "";

    public SdrClient(IntegrationSoapClient soap, string address, string user, string password)
    {
        this.soap = soap;
        this.address = address;
        this.user = user;
        this.password = password;
    }

    /// <summary>
    /// Giriş yapar → oturum kodunu alır.
    /// </summary>
    internal async Task Login(CancellationToken ct)
    {
        var response = await soap.Call(address, "Login", ct,
            new XElement(Ns + "ac_user", user),
            new XElement(Ns + "ac_pass", password));
        var reply = response.Value;

        try
        {
            // A JSON "null" body gives a null doc, which the null-conditional check below reports
            // as 422.
            var doc = Newtonsoft.Json.JsonConvert.DeserializeObject<LoginReply>(reply);
            if (string.IsNullOrEmpty(doc?.Code))
                throw new Allevik.Platform.Application.CardRuleException("Açılım SDR oturum kodu alınamadı.", 422);
            token = doc.Code;
        }
        catch (Newtonsoft.Json.JsonException)
        {
            throw new Allevik.Platform.Application.CardRuleException("Açılım SDR login yanıtı okunamadı.", 502);
        }
    }

    /// <summary>
    /// SdrPayloadSchema'deki sözlük sırasıyla XML gövde üretir.
    /// ListName (sat/ip/tf/pr), ItemType, alanlar.
    /// </summary>
    internal static XElement Payload(SdrBatch batch)
    {
        return new XElement(Ns + batch.ListName, batch.Rows.Select(row =>
            new XElement(Ns + batch.ItemType, SdrPayloadSchema.Fields[batch.ItemType].Select(field =>
            {
                // A missing key and an explicit null value are treated the same.
                var value = row.GetValueOrDefault(field.Name);
                // Null değer: decimal için 0, tarih için DateTime.MinValue kabul edilir.
                if (value is null)
                    value = field.Kind == "decimal" ? 0m as object
                            : field.Kind == "date" ? DateTime.MinValue as object
                            : null;
                // XElement skips null content, so a missing text field is left out rather than
                // sent as an empty element.
                return value is null ? null! : new XElement(Ns + field.Name, value);
            }))));
    }

    /// <summary>
    /// Partiyi gönderir:
    /// Transfer{0|1} → sonucun Successful değerini döndürür.
    /// </summary>
    internal async Task<bool?> Transfer(SdrBatch batch, CancellationToken ct)
    {
        var envelope = await soap.Call(address, batch.Operation, ct,
            new XElement(Ns + "ac_user", user),
            new XElement(Ns + "loginId", token),
            Payload(batch));
        // Null here means the reply could not be read, which is kept apart from an explicit false.
        return Validate(envelope.Value);
    }

    /// <summary>
    /// TransferComplete — işlemleri SDR'ye aktarır.
    /// </summary>
    internal async Task<bool?> Complete(CancellationToken ct)
    {
        var envelope = await soap.Call(address, "TransferComplete", ct,
            new XElement(Ns + "ac_user", user),
            new XElement(Ns + "loginId", token));
        return Validate(envelope.Value);
    }

    /// <summary>
    /// SDR'nin JSON yanıtını çözümler → true ise başarılı, false ise başarısız,
    /// null ise okunamadı/belirsiz.
    /// </summary>
    private static bool? Validate(string result)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(result);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            // The match ignores case, and the first matching name wins. With no match, the default
            // JsonProperty has an Undefined value, so the result is null.
            var prop = root.EnumerateObject().FirstOrDefault(p =>
                p.Name.Equals("Successful", StringComparison.OrdinalIgnoreCase));
            var value = prop.Value;
            return value.ValueKind == System.Text.Json.JsonValueKind.True ? true
                 : value.ValueKind == System.Text.Json.JsonValueKind.False ? false : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
