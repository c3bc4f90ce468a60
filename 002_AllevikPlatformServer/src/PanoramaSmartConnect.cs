/*
 * Fetches sales invoice rows and customer rows from a Panorama SmartConnect SOAP service and turns
 * them into PanoramaRow lists. Request and Customers build a packet holding a table name, a view
 * name and a quoted filter, then wrap it in a SOAP envelope together with the login elements.
 * PanoramaSoapSession.Post sends the envelope and loads the XML reply. Parse checks the reply's
 * success flag and base64-decodes its byte array. DecodeRows optionally un-gzips those bytes,
 * reads them as an NRBF record graph, finds the row collection and copies chosen scalar fields
 * into rows. Each read opens and disposes its own session, so calls share no mutable state.
 */
using System.Formats.Nrbf;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class PanoramaSmartConnect
{
    internal static string AddressText(string value)
    {
        value = value.Trim();
        return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? value
                : "https://" + value;
    }

    /// <summary>
    /// The SmartConnect path applies only to order-mode queries whose parameter row has ScAktif set
    /// to the boxed boolean true. A missing value or any non-bool value counts as off.
    /// </summary>
    internal static bool Enabled(PanoramaRow parameter, PanoramaQuery query)
        => query.Mode == PanoramaMarker.Order && parameter.GetValueOrDefault("ScAktif") is true;

    internal static XDocument Request(PanoramaRow p, PanoramaQuery q)
    {
        // Only the table name and the filter from the incoming rules are used here. The same table
        // name fills both Tabloadi and Viewadi.
        var (table, _, filter) = PanoramaIncomingRules.Packet(q, (int)p.Number("DistKodu"));
        const string action = "GetBytesEntitySetWithPacketLogin";
        XElement packet = new(PanoramaWire.Ns + "objPaketTanim",
            new XElement(PanoramaWire.Ns + "clsPaketTanim",
                new XElement(PanoramaWire.Ns + "Tabloadi", table),
                new XElement(PanoramaWire.Ns + "Viewadi", table),
                new XElement(PanoramaWire.Ns + "Kriter", "\"" + filter + "\"")));
        // The packet element comes first, followed by the credential elements in the order that
        // Credentials returns them.
        return PanoramaSoapSession.Envelope(action, [packet, .. PanoramaSoapSession.Credentials(p)]);
    }

    internal static async Task<List<PanoramaRow>> Read(PanoramaRow p, PanoramaQuery q, CancellationToken ct)
    {
        using PanoramaSoapSession session = new();
        XDocument xml = await session.Post(p, "GetBytesEntitySetWithPacketLogin", Request(p, q), ct);
        return Parse(xml, query: q);
    }
    /// <summary>
    /// The customers flag selects the customer decoder instead of the invoice decoder. The query is
    /// passed on only to the invoice decoder, for date filtering. The reply argument names the
    /// result element to look for.
    /// </summary>
    internal static List<PanoramaRow> Parse(
        XDocument xml,
        bool customers = false,
        PanoramaQuery? query = null,
        string reply = "GetBytesEntitySetWithPacketLoginResult")
    {
        // The result element is matched by local name only, so any namespace prefix is accepted.
        // If it is absent, a 502 CardRuleException is thrown.
        XElement result = xml.Descendants().SingleOrDefault(e => e.Name.LocalName == reply)
            ?? throw new CardRuleException("Panorama SC listeleme yanıtı okunamadı.", 502);
        string? success = result.Elements().FirstOrDefault(e => e.Name.LocalName == "IsSuccess")?.Value;
        // A missing or empty IsSuccess is treated as success. Only a present value other than
        // "true" (in any case) or "1" fails. That failure reports ResultString, or a fixed message
        // when ResultString is missing.
        if (!string.IsNullOrEmpty(success) && !success.Equals("true", StringComparison.OrdinalIgnoreCase) && success != "1")
            throw new CardRuleException(result.Elements().FirstOrDefault(e => e.Name.LocalName == "ResultString")?.Value
                ?? "Panorama SC satış faturaları alınamadı.", 502);
        string? encoded = result.Descendants().FirstOrDefault(e => e.Name.LocalName == "ResultByteArray")?.Value;
        // An empty or blank byte array means no rows rather than an error.
        if (string.IsNullOrWhiteSpace(encoded)) return [];
        try
        {
            return customers
                ? DecodeCustomers(Convert.FromBase64String(encoded))
                : Decode(Convert.FromBase64String(encoded), query);
        }
        catch (Exception ex) when (ex is FormatException or InvalidDataException or SerializationException or EndOfStreamException
            or ArgumentException or NotSupportedException)
        {
            throw new CardRuleException("Panorama SC satış faturası paketi çözülemedi. Servis yanıtını kontrol edin.", 502);
        }
    }

    /// <summary>
    /// Upper bound for the decompressed payload, 128 × 1024 × 1024 bytes, so a small gzip body
    /// cannot expand without limit.
    /// </summary>
    private const long MaximumPayload = 134_217_728;

    /// <summary>
    /// Invoice fields copied into each row. Any field the record lacks is stored as null.
    /// </summary>
    private static readonly string[] Fields =
        ("Belgekod,Islemtarihi,VadeTarihi,Tur,Birimsira,Aciklama,DepoKod,Matbuno,MusteriKod,MusteriAdi,Stkod,Urunkod,UrunAdi,Urunbirim,Cevrim,Birimfiyat,Detaykdvoran," +
            "Miktar,Vadegunu,Nettutar,Iskyuzde1,Iskyuzde2,Iskyuzde3,Iskyuzde4,Iskyuzde5,Iskyuzde6,Iskyuzde7,Iskyuzde8,Isktutar1,Isktutar2,Isktutar3," +
            "Isktutar4,Isktutar5,Isktutar6,Isktutar7,Isktutar8")
        .Split(',');

    /// <summary>
    /// Reduces a serialized member name to a plain field name. For example,
    /// "&lt;Miktar&gt;k__BackingField" becomes "Miktar", "_belgekodField" becomes "belgekod", and
    /// "Outer+m_Tur" becomes "Tur".
    /// </summary>
    private static string Name(string field)
    {
        string text = field[(field.LastIndexOf('+') + 1)..].TrimStart('_');
        if (text.StartsWith('<')) { int start = text.IndexOf('>'); if (start > 0) return text[1..start]; }
        if (text.EndsWith("Field", StringComparison.OrdinalIgnoreCase)) text = text[..^5];
        if (text.StartsWith("m_", StringComparison.Ordinal)) text = text[2..];
        return text;
    }

    /// <summary>
    /// An exact case-insensitive match wins. Otherwise the first name ending with the key and at
    /// most three characters longer is taken. The member's raw value is returned, or null when no
    /// name matches.
    /// </summary>
    private static object? Member(ClassRecord row, string key) =>
        (row.MemberNames.FirstOrDefault(n => Name(n).Equals(key, StringComparison.OrdinalIgnoreCase))
        ?? row.MemberNames.FirstOrDefault(n => Name(n).EndsWith(key, StringComparison.OrdinalIgnoreCase) && Name(n).Length - key.Length <= 3)) is { } child
            ? row.GetRawValue(child) : null;

    internal static async Task<List<PanoramaRow>> Customers(PanoramaRow p, string? code, CancellationToken ct)
    {
        const string action = "GetBytesEntitySetWithPacketLogin";
        // The filter always restricts to the distributor code. The code is converted to int, so
        // any fractional part is dropped.
        string criteria = $"(LNGDISTKOD = {(int)p.Number("DistKodu")})";
        if (!string.IsNullOrWhiteSpace(code))
        {
            // Single quotes are doubled so the code stays inside its quoted literal. For example,
            // O'Hara becomes O''Hara.
            string value = code.Trim().Replace("'", "''");
            criteria += $" and (TXTKOD='{value}' or TXTERPKOD='{value}') ";
        }
        XElement packet = new(PanoramaWire.Ns + "objPaketTanim",
            new XElement(PanoramaWire.Ns + "clsPaketTanim",
                new XElement(PanoramaWire.Ns + "Tabloadi", "VIEWMUSTERIGENERIC"),
                new XElement(PanoramaWire.Ns + "Viewadi", "VIEWMUSTERIGENERIC"),
                new XElement(PanoramaWire.Ns + "Kriter", "\"" + criteria + "\"")));
        XDocument xml = PanoramaSoapSession.Envelope(action, [packet, .. PanoramaSoapSession.Credentials(p)]);
        using PanoramaSoapSession session = new();
        return Parse(await session.Post(p, action, xml, ct), customers: true);
    }
    /// <summary>
    /// Collection names are tried in order, and the first member with a non-null value is used.
    /// </summary>
    internal static List<PanoramaRow> DecodeCustomers(byte[] payload) =>
        DecodeRows(payload, ["IntegrationMusteriler", "MusteriGeneric", "Musteriler"],
            "Adres1,Adres2,Telefon,Sehir,Ilce,VN,VD,TCKimlikNo,GrupAd,KrediLimit1".Split(','));
    internal static List<PanoramaRow> Decode(byte[] payload, PanoramaQuery? query = null)
    {
        DateTime? defaultDate = null, defaultDueDate = null;
        List<PanoramaRow> result = [];
        foreach (PanoramaRow row in DecodeRows(payload, ["FaturaGeneric"], Fields))
        {
            // Rows outside the query's date range are dropped before dates are carried forward, so
            // a dropped row never supplies a default date.
            if (query is not null && !PanoramaIncomingRules.InDateRange(row, query)) continue;
            // Rows with a missing Tur are kept. Rows with a present Tur are kept only when it is
            // zero.
            if (row.GetValueOrDefault("Tur") is not null && row.Number("Tur") != 0) continue;
            object? date = row.GetValueOrDefault("Islemtarihi");
            // A row without a DateTime inherits the last date seen in an earlier kept row. If no
            // date has been seen yet, the value stays null.
            if (date is DateTime admitted) defaultDate = admitted;
            else row["Islemtarihi"] = defaultDate;
            date = row.GetValueOrDefault("VadeTarihi");
            if (date is DateTime due) defaultDueDate = due;
            else row["VadeTarihi"] = defaultDueDate;
            result.Add(row);
        }
        return result;
    }
    private static List<PanoramaRow> DecodeRows(
        byte[] payload,
        string[] collections,
        string[] fields)
    {
        using MemoryStream source = new(payload, false);
        using GZipStream? gzip = payload.Length >= 2 && payload[0] == 0x1F && payload[1] == 0x8B
            ? new GZipStream(source, CompressionMode.Decompress, leaveOpen: true)
            : null;
        using MemoryStream bytes = new();
        Stream input = (Stream?)gzip ?? source;
        byte[] buffer = new byte[81920];
        for (int n; (n = input.Read(buffer)) > 0;)
        {
            // The size is checked before each write, so the buffer never grows past
            // MaximumPayload.
            if (bytes.Length + n > MaximumPayload) throw new InvalidDataException("SC payload capacity exceeded.");
            bytes.Write(buffer, 0, n);
        }
        // Rewinds the buffer so the NRBF decoder starts reading at the first byte.
        bytes.Position = 0;
        ClassRecord root = NrbfDecoder.DecodeClassRecord(bytes);
        object? value = null;
        foreach (string name in collections)
            if ((value = Member(root, name)) != null)
                break;
        // If a member whose name ends with an expected collection name exists but holds null, the
        // result is an empty list. If no such member exists at all, decoding fails.
        if (value is null) return collections.Any(name =>
            root.MemberNames.Any(n => Name(n).EndsWith(name, StringComparison.OrdinalIgnoreCase)))
            ? [] : throw new InvalidDataException("SC collection missing.");
        int? count = null;
        // Unwraps list-like wrappers by following their items member. A size member, when present,
        // records how many slots are in use. Sixteen levels of nesting is the limit.
        for (int nesting = 0; value is ClassRecord item; nesting++)
        {
            if (nesting == 16) throw new InvalidDataException("SC collection nesting invalid.");
            if (Member(item, "size") is int parsedCount) count = parsedCount;
            value = Member(item, "items") ?? throw new InvalidDataException("SC collection items missing.");
        }
        // Only a single-dimensional array of at most one million elements is accepted.
        if (value is not ArrayRecord array || array.Lengths is not [<= 1_000_000]) throw new InvalidDataException("SC collection invalid.");
        ClassRecord?[] records2 = array switch
        {
            SZArrayRecord<ClassRecord> records => records.GetArray(),
            SZArrayRecord<SerializationRecord> records => [.. records.GetArray()
                .Select(x => x as ClassRecord)],
            _ => throw new InvalidDataException("SC array invalid.")
        };
        // The recorded size must lie between zero and the array length. Slots past that size are
        // ignored.
        if (count is < 0 || count > records2.Length) throw new InvalidDataException("SC count invalid.");
        List<PanoramaRow> result = [];
        foreach (ClassRecord? record in records2.Take(count ?? records2.Length))
        {
            if (record is null) continue;
            PanoramaRow row = new();
            foreach (string field in fields)
            {
                object? cell = Member(record, field);
                // Values wrapped in a record with a value__ member are unwrapped to their
                // underlying primitive.
                if (cell is ClassRecord decimalClass && decimalClass.HasMember("value__"))
                    cell = decimalClass.GetRawValue("value__");
                // Any value other than null, a string, a bool, a numeric primitive, a decimal or a
                // DateTime makes the whole payload invalid.
                if (cell is not null && cell is not string and not bool and not byte and not short and not int and not long and not float and not double and not decimal and not DateTime)
                    throw new InvalidDataException("SC scalar invalid.");
                row[field] = cell;
            }
            result.Add(row);
        }
        return result;
    }
}

/// <summary>
/// Each instance owns one HttpClient, which Dispose releases.
/// </summary>
internal sealed class PanoramaSoapSession : IDisposable
{
    /// <summary>
    /// Redirects are not followed. Cookies persist across posts on the same session, and gzip and
    /// deflate responses are decompressed transparently.
    /// </summary>
    private readonly HttpClient client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = true,
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
    })
    {
        // No client timeout applies, so the cancellation token is the only way to stop a hung
        // call.
        Timeout = Timeout.InfiniteTimeSpan
    };

    internal async Task<XDocument> Post(PanoramaRow parameter, string action, XDocument body, CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, PanoramaWire.Address(
            parameter.GetValueOrDefault("ScAktif") is true
                ? PanoramaSmartConnect.AddressText(parameter.Text("ServisAdresi"))
                : parameter.Text("ServisAdresi")))
        {
            Content = new StringContent(body.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml")
        };
        request.Headers.Accept.ParseAdd("text/xml");
        request.Headers.ExpectContinue = false;
        // The SOAPAction value is the tempuri.org namespace plus the action name, inside literal
        // double quotes.
        request.Headers.Add("SOAPAction", $"\"http://tempuri.org/{action}\"");
        using HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        await using Stream content = await response.Content.ReadAsStreamAsync(ct);
        using XmlReader reader = XmlReader.Create(content, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null,
            MaxCharactersInDocument = int.MaxValue,
            Async = true
        });
        XDocument xml = await XDocument.LoadAsync(reader, LoadOptions.None, ct);
        // Both a non-success HTTP status and any SOAP Fault element anywhere in the reply raise
        // the same 502 error.
        if (!response.IsSuccessStatusCode || xml.Descendants(PanoramaWire.Soap + "Fault").Any())
            throw new CardRuleException("Panorama servis yanıtı doğrulanamadı.", 502);
        return xml;
    }

    internal static XDocument Envelope(string action, IEnumerable<XElement> parameters) =>
        new(new XElement(PanoramaWire.Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", PanoramaWire.Soap),
            new XElement(PanoramaWire.Soap + "Body", new XElement(PanoramaWire.Ns + action, parameters))));

    /// <summary>
    /// Login elements for every request. The distributor code is sent as text, while the company
    /// code and year are sent as numbers.
    /// </summary>
    internal static XElement[] Credentials(PanoramaRow p) =>
    [
        new(PanoramaWire.Ns + "strUserName", p.Text("KullaniciAdi")),
        new(PanoramaWire.Ns + "strPassWord", p.Text("Sifre")),
        new(PanoramaWire.Ns + "bytFirmaKod", p.Number("FirmaKodu")),
        new(PanoramaWire.Ns + "lngCalismaYili", p.Number("Yil")),
        new(PanoramaWire.Ns + "lngDistributorKod", p.Text("DistKodu"))
    ];
    public void Dispose() => client.Dispose();
}
