/*
 * Fetches bank account lists and account movements from one of two providers and turns each reply
 * into account records or field dictionaries. A JSON REST provider is called with a bearer token
 * from an authenticate call, and a SOAP service is called with license and integration
 * credentials. Every HTTP exchange goes through Send, which caps the body size by method and
 * shares one deadline. SoapResult then checks the envelope, maps faults to coded errors and
 * returns the result element. The entry points Accounts and Movements turn transport, parse and
 * data failures into CardRuleException with status 503, and configuration gaps into 409.
 */
using System.Net.Http.Headers;
using System.Xml.Linq;
using System.Xml;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
namespace Allevik.Platform.Server;
internal sealed class BankLiveClient
{
    private readonly HttpClient httpClient;
    internal const string Vomsis = "https://developers.vomsis.com/api/v2/";
    internal const string ErpSoapService = "http://license.vendor.example/LicenseService.asmx";
    internal const string WebAccountsMethod = "WebPlatformBankaHesapListesiGetirV1";
    internal const string WebMovementsMethod = "WebPlatformBankaHareketleriGetir";
    internal const int MaxAccountResponseBytes = 4_000_000;
    internal const int MaxMovementResponseBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Shared production client: it does not follow redirects, uses a 20-second timeout, and its
    /// buffer cap matches the account response limit.
    /// </summary>
    internal static readonly HttpClient Production = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20), MaxResponseContentBufferSize = MaxAccountResponseBytes };
    public BankLiveClient(HttpClient http) => httpClient = http;
    /// <summary>
    /// Movement methods get the 64 MiB cap (67,108,864 bytes) and every other method gets
    /// 4,000,000. A null method, as sent by the REST calls, falls through to the account cap.
    /// </summary>
    private static int ResponseLimit(string method) => method is "GuncelBankaHareketleriGetir" or WebMovementsMethod ? MaxMovementResponseBytes : MaxAccountResponseBytes;
    /// <summary>
    /// Picks the provider from credentials.Provider and converts low-level failures into 503
    /// CardRuleExceptions. Existing CardRuleExceptions are rethrown first so their own 409 or 503
    /// status survives.
    /// </summary>
    internal async Task<IReadOnlyList<BankLiveAccount>> Accounts(BankLiveCredentials credentials, string soapUrl, CancellationToken ct)
    {
        try
        {
            return credentials.Provider switch
            {
                "vomsis" => await VomsisAccounts(credentials, ct),
                "erp-service" => await SoapAccounts(credentials, soapUrl, ct),
                _ => throw new CardRuleException("Banka entegrasyon sağlayıcısı seçilmemiş.", 409)
            };
        }
        catch (CardRuleException) { throw; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new CardRuleException("Banka servisi zaman aşımına uğradı. Kayıtlı bakiyeler korundu.", 503);
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidDataException
                                   or XmlException or FormatException or OverflowException
                                   or InvalidOperationException or KeyNotFoundException)
        {
            throw new CardRuleException("Banka servisinden geçerli yanıt alınamadı. Kayıtlı bakiyeler korundu.", 503);
        }
    }
    private async Task<string> Send(HttpRequestMessage message, CancellationToken ct, string soapMethod = null)
    {
        // With ResponseHeadersRead the body is read after SendAsync returns. The linked source
        // lets one client-timeout deadline also bound that body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (httpClient.Timeout != Timeout.InfiniteTimeSpan) timeout.CancelAfter(httpClient.Timeout);
        var token = timeout.Token;
        using (message)
        using (var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token))
        {
            var limit = ResponseLimit(soapMethod);
            // A declared Content-Length over the cap is rejected before any byte is read.
            // Undeclared or understated lengths are caught by the loop below.
            if (response.Content.Headers.ContentLength is { } declared && declared > limit) throw ResponseTooLarge();
            await using var source = await response.Content.ReadAsStreamAsync(token);
            using var buffer = new MemoryStream();
            var chunk = new byte[81_920];
            for (int read; (read = await source.ReadAsync(chunk.AsMemory(), token)) > 0;)
            {
                // Written as a subtraction so the check cannot overflow. With limit 4,000,000,
                // 3,950,000 buffered and 81,920 read, 3,950,000 > 3,918,080 throws; a body of
                // exactly the limit is accepted.
                if (buffer.Length > limit - read) throw ResponseTooLarge();
                buffer.Write(chunk, 0, read);
            }
            // The body is wrapped again with the original Content-Type so ReadAsStringAsync
            // decodes with the declared charset. GetBuffer is bounded by Length because the
            // buffer's tail is unused capacity.
            using var buffered = new ByteArrayContent(buffer.GetBuffer(), 0, (int)buffer.Length);
            buffered.Headers.ContentType = response.Content.Headers.ContentType;
            var text = await buffered.ReadAsStringAsync(token);
            if (!response.IsSuccessStatusCode)
            {
                // On a failed SOAP call the body is parsed so that fault markers raise their
                // specific coded errors. Unparseable bodies are ignored here and the generic HTTP
                // error below is thrown instead.
                if (soapMethod is not null)
                {
                    try { SoapResult(text, soapMethod); }
                    catch (Exception sampleEx) when (sampleEx is XmlException or InvalidDataException) { }
                }
                throw new CardRuleException($"Banka servisi isteği tamamlanamadı (HTTP {(int)response.StatusCode}). Kayıtlı banka verileri korundu.", 503);
            }
            return text;
        }
    }
    /// <summary>
    /// Authenticates with app key and secret, then lists accounts using the returned token.
    /// </summary>
    private async Task<IReadOnlyList<BankLiveAccount>> VomsisAccounts(BankLiveCredentials c, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(c.Key) || string.IsNullOrWhiteSpace(c.Secret)) throw new CardRuleException("Şirketin Vomsis bağlantı bilgileri eksik.", 409);
        var auth = new HttpRequestMessage(HttpMethod.Post, Vomsis + "authenticate") { Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["app_key"] = c.Key, ["app_secret"] = c.Secret }) };
        using var token = System.Text.Json.JsonDocument.Parse(await Send(auth, ct));
        var jwt = token.RootElement.GetProperty("token").GetString();
        // The token goes straight into an Authorization header, so blank tokens and tokens with CR
        // or LF are rejected.
        if (string.IsNullOrWhiteSpace(jwt) || jwt.Contains('\r') || jwt.Contains('\n')) throw new System.IO.InvalidDataException("Bank token missing.");
        var request = new HttpRequestMessage(HttpMethod.Get, Vomsis + "accounts");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
        request.Headers.Accept.ParseAdd("application/json");
        using var document = System.Text.Json.JsonDocument.Parse(await Send(request, ct));
        // Integer ids become invariant-culture strings. fec_name fills the position the SOAP path
        // fills from ParaBirimi, and the date, branch, IBAN and available-balance positions stay
        // empty or null.
        return document.RootElement.GetProperty("accounts").EnumerateArray().Select(r => new BankLiveAccount(r.GetProperty("id").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture), r.GetProperty("bank_id").GetInt32().ToString(System.Globalization.CultureInfo.InvariantCulture), r.GetProperty("account_number").GetString() ?? "", r.GetProperty("fec_name").GetString() ?? "", r.GetProperty("balance").GetDecimal(), null, "", "", "", null)).ToArray();
    }
    /// <summary>
    /// Parses a SOAP reply and returns the method's Result element, or throws a coded
    /// CardRuleException for faults, empty results and provider errors.
    /// </summary>
    internal static XElement SoapResult(string xml, string method)
    {
        // DTDs are prohibited and no resolver is set. The character cap reuses the byte limit of
        // the method.
        using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = ResponseLimit(method) });
        var document = XDocument.Load(reader);
        XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        XNamespace ns = "http://tempuri.org/";
        // Only a SOAP 1.1 Envelope root with a Body child is accepted; anything else is
        // InvalidDataException.
        var body = document.Root?.Name == soap + "Envelope" ? document.Root.Element(soap + "Body") : null;
        if (body is null) throw new InvalidDataException("Invalid bank SOAP response.");
        var fault = body.Element(soap + "Fault");
        if (fault is not null)
        {
            var fs = fault.Element("faultstring")?.Value ?? "";
            // Known markers in faultstring get their own messages. Any other fault gets a message
            // that depends on whether the method name starts with WebPlatformBanka.
            if (fs.Contains("BANK_CUSTOMER_MAPPING", StringComparison.Ordinal))
                throw new CardRuleException("Banka sorgusunun kurulum kimliği merkez müşterisiyle eşleştirilemedi. Merkez müşteri bağlantısını kontrol edin. (BANK_CUSTOMER_MAPPING)", 503);
            if (fs.Contains("BANK_PROVIDER_EMPTY", StringComparison.Ordinal))
                throw new CardRuleException("Merkez müşteri bağlantısı çözüldü ancak banka sağlayıcısı sonuç döndürmedi. (BANK_PROVIDER_EMPTY)", 503);
            throw new CardRuleException(method.StartsWith("WebPlatformBanka", StringComparison.Ordinal) ? "Merkez banka metodu isteği reddetti veya merkez servisinde henüz yayımlanmadı. Merkez banka servis güncellemesini kontrol edin. (BANK_SOAP_FAULT)" : "Merkez banka servisi SOAP hatası döndürdü. (BANK_SOAP_FAULT)", 503);
        }
        var result = body.Element(ns + method + "Response")?.Element(ns + method + "Result");
        if (result is null || IsNil(result)) throw new CardRuleException("Merkez banka servisi boş sonuç döndürdü. Kurulum anahtarının merkez müşteri ve banka eşlemesi doğrulanmalıdır. (BANK_SOAP_EMPTY_RESULT)", 503);
        // A Hata child counts as an error only when it has child elements or non-blank text, so an
        // empty Hata element is allowed.
        if (result.Elements().Any(x => x.Name.LocalName == "Hata" && (x.HasElements || !string.IsNullOrWhiteSpace(x.Value)))) throw new CardRuleException("Merkez banka sağlayıcısı sorguyu tamamlayamadı. Kayıtlı banka verileri korundu. (BANK_PROVIDER_ERROR)", 503);
        return result;
    }
    private static bool IsNil(XElement element)
    {
        // Honours xsi:nil, accepting both lexical true forms of xs:boolean, "true" and "1".
        var value = element.Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value;
        return value is "true" or "1";
    }
    internal static XElement SoapList(XElement result)
    {
        // SingleOrDefault throws InvalidOperationException when two Liste children exist. The
        // entry points map that to a 503.
        var list = result.Elements().SingleOrDefault(e => e.Name.LocalName == "Liste");
        if (list is null || IsNil(list)) throw new CardRuleException("Merkez banka servisi doğrulanabilir liste döndürmedi. Kayıtlı banka verileri korundu. (BANK_SOAP_MISSING_LIST)", 503);
        return list;
    }
    private async Task<IReadOnlyList<BankLiveAccount>> SoapAccounts(BankLiveCredentials c, string url, CancellationToken ct)
    {
        // Web installations call the Web account method. Only the tax number is passed as an extra
        // argument.
        var response = await SoapCall(c, url, c.WebInstallation ? WebAccountsMethod : "GuncelBankaHesapListesiGetirV1", new Dictionary<string, string> { ["SirketVkno"] = c.TaxNo }, ct);
        var list = SoapList(response);
        return list.Elements().Select(r =>
        {
            // Matches by local name, ignoring namespaces, and returns "" for a missing element. A
            // duplicate element throws.
            string f(string name) => r.Elements().SingleOrDefault(x => x.Name.LocalName == name)?.Value ?? "";
            return new BankLiveAccount(
                f("HesapNo"), f("BankaId"), f("HesapNo"), f("ParaBirimi"),
                decimal.Parse(f("Bakiye"), System.Globalization.CultureInfo.InvariantCulture),
                string.IsNullOrEmpty(f("GuncellemeTarihi")) ? null : XmlConvert.ToDateTime(f("GuncellemeTarihi"), XmlDateTimeSerializationMode.RoundtripKind),
                f("BankaAdi"), f("SubeNo"), f("IBAN"),
                string.IsNullOrWhiteSpace(f("KullanilabilirBakiye")) ? null : decimal.Parse(f("KullanilabilirBakiye"), System.Globalization.CultureInfo.InvariantCulture));
        }).ToArray();
    }
    /// <summary>
    /// Validates the endpoint and credentials, builds a SOAP 1.1 request for the method and returns
    /// its checked Result element.
    /// </summary>
    private async Task<XElement> SoapCall(BankLiveCredentials c, string url, string method, Dictionary<string, string> extra, CancellationToken ct)
    { if (string.IsNullOrWhiteSpace(url)) url = ErpSoapService;
        // Only absolute http or https URLs without user info, query or fragment are accepted. A
        // blank URL falls back to ErpSoapService.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var endpoint) || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps) || !string.IsNullOrEmpty(endpoint.UserInfo) || !string.IsNullOrEmpty(endpoint.Query) || !string.IsNullOrEmpty(endpoint.Fragment))
            throw new CardRuleException("Banka entegrasyon SOAP servis adresi geçerli bir HTTP veya HTTPS adresi olmalıdır.", 409);
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(c.Email)) missing.Add("E-posta");
        if (string.IsNullOrWhiteSpace(c.Password)) missing.Add("Şifre");
        if (string.IsNullOrWhiteSpace(c.ApiKey)) missing.Add("API Anahtarı");
        // All missing credential labels are collected into one message rather than failing on the
        // first.
        if (missing.Count > 0) throw new CardRuleException("Şirketin banka entegrasyon tanımında eksik alanlar: " + string.Join(", ", missing) + ".", 409);
        if (string.IsNullOrWhiteSpace(c.LicenseKey)) throw new CardRuleException("Banka sorgusu için mevcut kurulum lisans kimliği okunamadı. Lisans kurulumunu kontrol edin.", 409);
        XNamespace ns = "http://tempuri.org/", soap = "http://schemas.xmlsoap.org/soap/envelope/";
        var args = new Dictionary<string, string> { ["LisansKey"] = c.LicenseKey, ["SirketAdi"] = c.CompanyName };
        var account = method is "GuncelBankaHesapListesiGetirV1" or WebAccountsMethod;
        // Body element order depends on the call. Movement methods put extras before the
        // integration credentials, and account methods put them after.
        if (!account) foreach (var kv in extra) args.Add(kv.Key, kv.Value);
        args.Add("BankaEntegrasyonEmail", c.Email);
        args.Add("BankaEntegrasyonSifre", c.Password);
        args.Add("BankaEntegrasyonApiKey", c.ApiKey);
        if (account) foreach (var kv in extra) args.Add(kv.Key, kv.Value);
        var xml = new XDocument(new XElement(soap + "Envelope", new XElement(soap + "Body", new XElement(ns + method, args.Select(p => new XElement(ns + p.Key, p.Value)))))) { };
        var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new StringContent(xml.ToString(SaveOptions.DisableFormatting), System.Text.Encoding.UTF8, "text/xml") };
        // SOAPAction is the quoted namespace name followed by the method name.
        request.Headers.Add("SOAPAction", "\"" + ns.NamespaceName + method + "\"");
        // The method is passed to Send so a failed HTTP status still gets SOAP fault mapping and
        // the larger movement limit.
        return SoapResult(await Send(request, ct, method), method);
    }
    /// <summary>
    /// Fetches movements for one bank id and account number from the SOAP provider and parses each
    /// row with ParseMovement.
    /// </summary>
    internal async Task<IReadOnlyList<Dictionary<string, object>>> Movements(BankLiveCredentials credentials, string url, string bankId, string number, CancellationToken ct)
    {
        if (credentials.Provider != "erp-service") throw new CardRuleException("Canlı hareket aktarımı ERP lisans servisi / Obifin için kullanılabilir.", 409);
        if (string.IsNullOrWhiteSpace(bankId) || string.IsNullOrWhiteSpace(number)) throw new CardRuleException("Banka ve hesap entegrasyon eşleştirmesi eksik.", 409);
        try
        {
            var response = await SoapCall(credentials, url, credentials.WebInstallation ? WebMovementsMethod : "GuncelBankaHareketleriGetir", new Dictionary<string, string> { ["BankaId"] = bankId, ["HesapNo"] = number }, ct);
            var list = SoapList(response);
            // Taking 10,001 rows tells whether the list goes over the limit. Exactly 10,000 rows
            // pass.
            var rows = list.Elements().Take(10_001).ToArray();
            if (rows.Length > 10_000) throw new CardRuleException("Banka hareket yanıtı 10.000 kayıt sınırını aşıyor. Kayıtlı hareketler korundu. (BANK_RESPONSE_ROW_LIMIT)", 503);
            return rows.Select(ParseMovement).ToArray();
        }
        catch (CardRuleException) { throw; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new CardRuleException("Banka hareket servisi zaman aşımına uğradı. Kayıtlı hareketler korundu.", 503);
        }
        catch (XmlException)
        {
            throw new CardRuleException("Banka hareket servisinin XML yanıtı okunamadı. Kayıtlı hareketler korundu. (BANK_RESPONSE_XML)", 503);
        }
        catch (HttpRequestException)
        {
            throw new CardRuleException("Banka hareket servisine erişilemedi. Kayıtlı hareketler korundu. (BANK_TRANSPORT)", 503);
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException or OverflowException
                                   or InvalidOperationException or KeyNotFoundException)
        {
            throw new CardRuleException("Banka hareketleri doğrulanamadı. Kayıtlı hareketler korundu. (BANK_MOVEMENT_DATA)", 503);
        }
    }

    /// <summary>
    /// Each name becomes an output key whose value is the raw text, or null when the element is
    /// absent or nil.
    /// </summary>
    internal static readonly string[] MovementStrings =
    {
        "IslemNo", "Aciklama", "AlacakBorc", "AlacakliVKN", "AmirVKN", "IslemAciklama", "BorcluVKN",
        "DekontNo", "IslemTarihi", "IslemSaati", "LehdarTCKN", "ResponseHesapNo", "MakbuzNo",
        "ParaBirimi", "VKN", "Durum", "AboneNo", "AliciBankaAdi", "AliciBankaKodu", "AliciSubeAdi",
        "BankaAdi", "Bsmv", "DekontAlacakAciklama", "EftIadeId", "EftIlgiliSorguNumarasi",
        "EftSorguNumarasi", "EkDetay1", "Faiz", "FaturaDonem", "HesapNo", "IslemiYapanSube",
        "MusteriRef", "Valor", "YanitDurumu", "KarsiHesapIBAN"
    };

    /// <summary>
    /// Parsed with NumberStyles.Number, which allows thousands separators, so "1,234.50" yields
    /// 1234.50.
    /// </summary>
    internal static readonly string[] MovementDecimals =
    {
        "IslemSonrasiBakiye", "KullanilabilirBakiye", "Tutar", "TutarEksiArti", "Bakiye"
    };

    /// <summary>
    /// Parsed with NumberStyles.Integer, which allows only surrounding whitespace and a leading
    /// sign.
    /// </summary>
    internal static readonly string[] MovementIntegers =
    {
        "FirmaId", "BankaDriverId", "HesapId", "HareketTabloId"
    };

    internal static CardRuleException ResponseTooLarge() => new(
        "Banka servisi yanıtı güvenli boyut sınırını aşıyor. Kayıtlı banka verileri korundu. (BANK_RESPONSE_TOO_LARGE)", 503);

    /// <summary>
    /// Flattens one movement row into a dictionary keyed by field name and checks the fields every
    /// movement must have.
    /// </summary>
    internal static Dictionary<string, object> ParseMovement(XElement row)
    {
        // Duplicate or nested same-named bank fields are ambiguous. Cap matching
        // siblings to two (the duplicate boundary) to bound attacker-sized XML.
        string? Field(string name)
        {
            // Value joins all descendant text, so a nested element yields its concatenated text.
            var matches = row.Elements().Where(e => e.Name.LocalName == name).Take(2).ToArray();
            if (matches.Length > 1) throw MovementFieldError(name);
            var element = matches.SingleOrDefault();
            return element is null || IsNil(element) ? null : element.Value;
        }
        // An empty string maps to null like a missing field, while non-numeric text throws.
        int? IntField(string name) => Field(name) is { Length: > 0 } v
            ? (int.TryParse(v, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : throw MovementFieldError(name))
            : null;
        decimal? DecimalField(string name) => Field(name) is { Length: > 0 } v
            ? (decimal.TryParse(v, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : throw MovementFieldError(name))
            : null;

        // A null Id also fails, because "is not > 0" matches null.
        if (IntField("Id") is not > 0) throw MovementFieldError("Id");
        var output = new Dictionary<string, object> { ["HareketId"] = IntField("Id")!.Value };
        foreach (var name in MovementStrings) output[name] = Field(name);
        foreach (var name in MovementIntegers) output[name] = IntField(name);
        foreach (var name in MovementDecimals) output[name] = DecimalField(name);
        // IslemZamaniDT is required and must parse with XmlConvert; both absence and
        // FormatException report the same field error.
        try { output["IslemZamaniDT"] = XmlConvert.ToDateTime(Field("IslemZamaniDT") ?? throw MovementFieldError("IslemZamaniDT"), XmlDateTimeSerializationMode.RoundtripKind); }
        catch (FormatException) { throw MovementFieldError("IslemZamaniDT"); }
        if (output["TutarEksiArti"] is not decimal) throw MovementFieldError("TutarEksiArti");
        if (string.IsNullOrWhiteSpace(Convert.ToString(output["ParaBirimi"]))) throw MovementFieldError("ParaBirimi");
        // When the available balance is negative, the post-transaction balance is negated:
        // available -50 with IslemSonrasiBakiye 1200 stores -1200.
        if (output["KullanilabilirBakiye"] is decimal available && available < 0 && output["IslemSonrasiBakiye"] is decimal balance)
            output["IslemSonrasiBakiye"] = -balance;
        return output;
    }

    /// <summary>
    /// Embeds the field name in the message and always uses status 503.
    /// </summary>
    internal static CardRuleException MovementFieldError(string field) => new(
        $"Banka hareket yanıtında {field} alanı eksik veya geçersiz. Kayıtlı hareketler korundu. (BANK_MOVEMENT_FIELD)", 503);
}
