/*
 * Sends support-ticket operations as SOAP requests over HTTP, maps the XML replies to ticket,
 * message and file records, and looks up a contact email for new tickets. Each operation builds
 * its arguments with Arg and Attachments and passes them to Call. Call posts the envelope from
 * Build, caps the reply at 64 MiB, turns known fault texts into CardRuleException and returns the
 * single non-nil Result element. The row helpers then read child fields by local name. The email
 * lookup tries the user record in the system database before a company database setting.
 */
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
using Microsoft.Data.SqlClient;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Allevik.Platform.Server;

sealed class CrmTicketClient(IHttpClientFactory clients)
{
    string Namespace => "http://tempuri.org/";
    /// <summary>
    /// Produces an unindented Envelope/Body holding one element named after the method, with the
    /// arguments as its children.
    /// </summary>
    internal static string Build(string method, string ns, IEnumerable<XElement> arguments)
    {
        XNamespace envelope = "http://schemas.xmlsoap.org/soap/envelope/";
        return new XDocument(new XElement(envelope + "Envelope", new XElement(envelope + "Body",
            new XElement(XName.Get(method, ns), arguments)))).ToString(SaveOptions.DisableFormatting);
    }

    async Task<XElement> Call(string method, IEnumerable<XElement> arguments, CancellationToken ct)
    {
        var endpoint = new Uri("http://licensing.example/EvrorelService.asmx");
        using var client = clients.CreateClient("licensing");
        client.Timeout = TimeSpan.FromSeconds(20);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        request.Headers.Add("SOAPAction", "\"" + Namespace.TrimEnd('/') + "/" + method + "\"");
        request.Content = new StringContent(Build(method, Namespace, arguments), System.Text.Encoding.UTF8, "text/xml");
        // ResponseHeadersRead returns once headers arrive, so the loop below pulls the body and
        // the size limit applies while reading instead of after full buffering.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        using var destination = new MemoryStream();
        var bytes = new byte[80 * 1024];
        int read;
        while ((read = await source.ReadAsync(bytes, ct)) > 0)
        {
            // Checked before writing, so once 64 MiB are stored any further non-empty chunk throws
            // and the buffer never passes the limit.
            if (destination.Length + read > 64 * 1024 * 1024)
                throw new InvalidDataException("Destek servisi yanıt sınırını aştı.");
            destination.Write(bytes, 0, read);
        }
        var body = System.Text.Encoding.UTF8.GetString(destination.ToArray());
        if (!response.IsSuccessStatusCode)
        {
            string[] text;
            using (var raw = new StringReader(body))
            using (var reader = XmlReader.Create(raw, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64 * 1024 * 1024 }))
                text = XDocument.Load(reader).Descendants().Where(static e => e.Name.LocalName is "faultstring" or "Value").Select(static e => e.Value).ToArray();
            // Matches "ActionNotSupported", or a text holding both "SOAPAction" and "recognize",
            // case-insensitively; && binds tighter than ||.
            if (text.Any(static s => s.Contains("ActionNotSupported", StringComparison.OrdinalIgnoreCase) || s.Contains("SOAPAction", StringComparison.OrdinalIgnoreCase) && s.Contains("recognize", StringComparison.OrdinalIgnoreCase)))
                throw new CardRuleException("Merkez lisans servisi Web App destek metotlarıyla güncellenmelidir. Talep gönderilmedi.", StatusCodes.Status502BadGateway);
            if (text.Any(static s => s.Contains("SUPPORT_ACCOUNT_MATCH", StringComparison.Ordinal)))
                throw new CardRuleException("Merkez destek hesabı müşteriyle eşleştirilemedi. Lisans servisi destek hesap eşlemesini kontrol edin.", StatusCodes.Status409Conflict);
            throw new HttpRequestException("Merkez destek servisi isteği tamamlanamadı. Sonucu listeyi yenileyerek kontrol edin.");
        }
        var result = WebLicenseSoapClient.ResponseBody(body, 64 * 1024 * 1024);
        XNamespace ns = Namespace;
        var values = result.Elements(ns + method + "Response").ToArray();
        if (values.Length != 1) throw new InvalidDataException("Merkez destek servisi yanıtı geçersiz.");
        var rows = values[0].Elements(ns + method + "Result").ToArray();
        // The Result is rejected when missing, repeated or marked xsi:nil "true" or "1"; for
        // example, an empty MethodResult with xsi:nil="true" throws InvalidDataException.
        return rows.Length == 1 && rows[0].Attribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"))?.Value is not ("true" or "1") ? rows[0] : throw new InvalidDataException("Merkez destek servisi yanıtı geçersiz.");
    }

    /// <summary>
    /// A null value becomes an empty element; other values become element content, so ticket id 42
    /// is sent as "42".
    /// </summary>
    XElement Arg(string name, object? value) => new(XName.Get(name, Namespace), value ?? "");
    /// <summary>
    /// Fields are matched by local name regardless of namespace; a missing field reads as "", so
    /// Int gives 0, Bool false and Date null.
    /// </summary>
    static string Text(XElement row, string field) => row.Elements().FirstOrDefault(e => e.Name.LocalName == field)?.Value ?? "";
    static int Int(XElement row, string field) => int.TryParse(Text(row, field), out var n) ? n : 0;
    /// <summary>
    /// Only the exact text "true" or "1" counts as true; "True" reads as false.
    /// </summary>
    static bool Bool(XElement row, string field) { var value = Text(row, field); return value is "true" or "1"; }
    /// <summary>
    /// RoundtripKind keeps a trailing Z or offset as UTC or local kind rather than unspecified.
    /// </summary>
    static DateTime? Date(XElement row, string field) =>
        DateTime.TryParse(Text(row, field), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var date) ? date : null;

    /// <summary>
    /// Each row's status code comes from DurumKodu, or, when that is empty, from Kapatildi (2 if
    /// closed, else 0). Rows whose Id is 0 or unparsable are dropped and the rest sorted newest
    /// first, with null dates last.
    /// </summary>
    internal async Task<List<CrmTicket>> List(string license, CancellationToken ct)
    {
        var result = await Call("WebPlatformGetTicketList", [Arg("LisansKey", license)], ct);
        return result.Elements().Select(row =>
        {
            var code = string.IsNullOrEmpty(Text(row, "DurumKodu")) ? (Bool(row, "Kapatildi") ? 2 : 0) : Int(row, "DurumKodu");
            var description = CrmTicketRules.Status(code, Text(row, "DurumYazi"), Bool(row, "Kapatildi"));
            // The version is computed from all child elements as a local-name-to-text map;
            // repeated names in a row would make ToDictionary throw.
            var version = CardRecordValues.Version(row.Elements().ToDictionary(e => e.Name.LocalName, e => (object?)e.Value));
            // The person shown is IslemYapan, falling back to IlgiliKisi when that is empty.
            return new CrmTicket(Int(row, "Id"), Date(row, "Tarih"), Text(row, "Konu"), Text(row, "Detaylar"),
                string.IsNullOrEmpty(Text(row, "IslemYapan")) ? Text(row, "IlgiliKisi") : Text(row, "IslemYapan"),
                code, description, CrmTicketRules.Closed(Bool(row, "Kapatildi"), description), version);
        }).Where(r => r.Id > 0).OrderByDescending(r => r.Date).ToList();
    }

    /// <summary>
    /// Messages come back oldest first, null dates leading; a row's Ekler child yields one file per
    /// child element, and a missing Ekler gives an empty list.
    /// </summary>
    internal async Task<List<CrmTicketMessage>> Messages(string license, int ticket, CancellationToken ct)
    {
        XElement result = await Call("WebPlatformGetTicketIslemList", [Arg("LisansKey", license), Arg("TicketId", ticket)], ct);
        return result.Elements().Select(row =>
        {
            var files = row.Elements().FirstOrDefault(e => e.Name.LocalName == "Ekler")?.Elements().Select(file => new CrmTicketFile(Text(file, "DosyaAdi"), Text(file, "IcerikTipi"), Text(file, "Icerik"))).ToList()
                       ?? [];
            return new CrmTicketMessage(Int(row, "Id"), Date(row, "Tarih"), Text(row, "Kullanici"), Text(row, "Aciklama"), files);
        }).OrderBy(r => r.Date).ToList();
    }

    /// <summary>
    /// File content is base64-encoded; an empty list still produces an empty Ekler element.
    /// </summary>
    XElement Attachments(IEnumerable<(string Name, string Type, byte[] Content)> files)
    {
        XNamespace ns = Namespace;
        return new XElement(ns + "Ekler", files.Select(file => new XElement(ns + "TicketEk",
            new XElement(ns + "DosyaAdi", file.Name), new XElement(ns + "IcerikTipi", file.Type),
            new XElement(ns + "Icerik", Convert.ToBase64String(file.Content)))));
    }

    /// <summary>
    /// IpNo, HostName, ProgramTuru and Kategori are fixed values. The Result text must parse to a
    /// positive int, returned as the new ticket id; otherwise a 502 CardRuleException is thrown.
    /// </summary>
    internal async Task<int> Create(string license, string actor, string subject, string text, string email, List<(string Name, string Type, byte[] Content)> files, CancellationToken ct)
    {
        XElement result = await Call("WebPlatformTicketOlustur", [
            Arg("LisansKey", license), Arg("IpNo", ""), Arg("KullaniciAdi", actor), Arg("HostName", "Web App"),
            Arg("ProgramTuru", "Allevik Erp"), Arg("Konu", subject), Arg("Aciklama", text), Arg("Kategori", "Allevik Erp"), Arg("MailAdresi", email),
            Attachments(files)
        ], ct);
        return int.TryParse(result.Value, out var id) && id > 0 ? id : throw new CardRuleException("Merkez destek talebini kaydetmedi. Listeyi yenileyerek kontrol edin.", StatusCodes.Status502BadGateway);
    }

    /// <summary>
    /// The Result text must be exactly "true" or "1"; anything else throws a 502 CardRuleException.
    /// </summary>
    internal async Task Reply(string license, int id, string actor, string text, List<(string Name, string Type, byte[] Content)> files, CancellationToken ct)
    {
        var result = await Call("WebPlatformTicketIslemOlustur", [
            Arg("LisansKey", license), Arg("TicketId", id), Arg("KullaniciAdi", actor), Arg("Aciklama", text),
            Attachments(files)
        ], ct);
        if (!(result.Value is "true" or "1"))
            throw new CardRuleException("Destek mesajı kaydedilemedi. Yeniden göndermeden önce yazışmayı yenileyin.", StatusCodes.Status502BadGateway);
    }
}

sealed class CrmTicketDefaultsStore(ErpDatabaseSettings settings)
{
    /// <summary>
    /// The user's Email from dbo.Kullanicilar wins when non-blank after trimming. With userOnly
    /// set, a fixed address is returned without touching the company database. Otherwise the first
    /// MailBccAdresi by Id is returned, or "" when no row or a null value comes back.
    /// </summary>
    internal async Task<string> Email(int userId, SqlConnection company, CancellationToken ct, bool userOnly = false)
    {
        await using var system = new SqlConnection(settings.SystemConnectionString);
        await system.OpenAsync(ct);
        await using (var user = new SqlCommand("SELECT Email FROM dbo.Kullanicilar WHERE ID=@user", system) { CommandTimeout = settings.CommandTimeoutSeconds })
        {
            user.Parameters.Add("@user", System.Data.SqlDbType.Int).Value = userId;
            var value = Convert.ToString(await user.ExecuteScalarAsync(ct))?.Trim() ?? "";
            if (value.Length > 0) return value;
        }
        if (userOnly) return "info@vendor.example";
        // The caller's company connection is opened only if not already open and is left
        // undisposed here.
        if (company.State != System.Data.ConnectionState.Open) await company.OpenAsync(ct);
        await using var fallback = new SqlCommand("SELECT TOP(1) MailBccAdresi FROM dbo.TopluMesajParametreleri ORDER BY Id", company) { CommandTimeout = settings.CommandTimeoutSeconds };
        return Convert.ToString(await fallback.ExecuteScalarAsync(ct))?.Trim() ?? "";
    }
}
