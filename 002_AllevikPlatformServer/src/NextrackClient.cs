/*
 * Fetches invoice or collection documents from a Nextrack HTTP integration endpoint and maps them
 * into NextrackDocument rows. List normalises the base address through Address, then pages through
 * the endpoint and hands each non-null data item to NextrackImport.Parse. Repeated documents are
 * dropped across pages and days. Non-success statuses, unparsable payloads and invalid field
 * values surface as CardRuleException with status 502.
 */
using System.Globalization;
using System.Text.Json;
using Newtonsoft.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class NextrackClient(HttpClient http)
{
    /// <summary>
    /// Converts a JSON element to a value type by reparsing its raw text with Newtonsoft; a
    /// Newtonsoft JsonException becomes a 502 CardRuleException.
    /// </summary>
    static T Typed<T>(JsonElement value) where T : struct
    {
        try { return JsonConvert.DeserializeObject<T>(value.GetRawText()); }
        catch (Newtonsoft.Json.JsonException) { throw new CardRuleException("Nextrack servis yanıtının alan türleri geçersiz.", 502); }
    }

    internal static Uri Address(string address)
    {
        var value = address.Trim();
        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            value = "https://" + value;
        // Only absolute http or https URIs with an empty user-info part pass.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https") || uri.UserInfo is not "")
            throw new ArgumentException("Nextrack API adresi geçersiz.");
        return uri;
    }

    internal async Task<List<NextrackDocument>> List(string address, string key, bool collection,
        DateTime start, DateTime end, CancellationToken ct)
    {
        // Only the date parts are compared, matching the day loop, which also works on whole
        // dates.
        if (start.Date > end.Date)
            throw new ArgumentException("Başlangıç tarihi bitiş tarihinden sonra olamaz.");
        // The key is sent as a header value, so line breaks and NUL are rejected before any
        // request is made.
        if (key.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException("Nextrack API anahtarının biçimi geçersiz.");
        var baseUri = Address(address);
        var rows = new List<NextrackDocument>();
        // Shared across every page and day, so a document returned by several queries is kept
        // once; a null Id also counts as one member.
        var ids = new HashSet<string?>(StringComparer.Ordinal);
        for (var day = start.Date; day <= end.Date; day = day.AddDays(1))
        {
            var page = 1;
            // Starts unbounded, so paging stops on hasNextPage alone until a positive totalPages
            // arrives.
            var totalPages = int.MaxValue;
            while (true)
            {
                // modifiedSince is the day's midnight in Turkey time converted to UTC; at UTC+3,
                // midnight becomes 21:00 UTC of the previous day.
                var utc = TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(day, DateTimeKind.Unspecified),
                    TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"));
                var since = utc.ToString("o", CultureInfo.InvariantCulture);
                var uri = new Uri(baseUri, $"/api/v1/integration/{(collection ? "collections" : "invoices")}?page={page}&pageSize=10&modifiedSince={Uri.EscapeDataString(since)}");
                using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.Accept.Add(new("text/plain"));
                request.Headers.Add("X-Integration-Key", key);
                // Headers-only completion lets the body stream straight into
                // JsonDocument.ParseAsync.
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!response.IsSuccessStatusCode)
                    throw new CardRuleException($"Nextrack servisi isteği tamamlamadı (HTTP {(int)response.StatusCode}).", 502);
                JsonDocument payload;
                try
                {
                    var stream = await response.Content.ReadAsStreamAsync(ct);
                    payload = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
                }
                catch (System.Text.Json.JsonException) { throw new CardRuleException("Nextrack servisi geçersiz yanıt döndürdü.", 502); }
                using var document = payload;
                var root = document.RootElement;
                // The body must carry success equal to true and a data array; otherwise, or if
                // success cannot be read as a bool, the call fails with 502.
                if (!NextrackImport.TryProperty(root, "success", out var success) || !Typed<bool>(success) ||
                    !NextrackImport.TryProperty(root, "data", out var data) || data.ValueKind is not JsonValueKind.Array)
                    throw new CardRuleException("Nextrack servisi başarısız yanıt döndürdü.", 502);
                try
                {
                    foreach (var item in data.EnumerateArray())
                    {
                        if (item.ValueKind is JsonValueKind.Null) continue;
                        // Parse gets the requested range; items it maps to null are skipped.
                        var mapped = NextrackImport.Parse(item, collection, start, end);
                        if (mapped is null) continue;
                        // Invoices without an invoice number are told apart by their whole record,
                        // so each one is kept once.
                        var id = !collection && (!NextrackImport.TryProperty(item, "invoiceNumber", out var number) ||
                                                 number.ValueKind is JsonValueKind.Null)
                            ? item.GetRawText()
                            : mapped.Id;
                        // Each kept row gets a fresh random ClientKey: "nex-" plus 32 hex digits.
                        if (ids.Add(id))
                            rows.Add(mapped with { ClientKey = "nex-" + Guid.NewGuid().ToString("N") });
                    }
                }
                catch (Exception error) when (error is ArgumentException or ArithmeticException)
                {
                    throw new CardRuleException("Nextrack servisi geçersiz belge alanı döndürdü.", 502);
                }
                // Without meta.pagination, hasNext stays false and only the first page is read.
                var hasNext = false;
                if (NextrackImport.TryProperty(root, "meta", out var meta) &&
                    meta.ValueKind is JsonValueKind.Object &&
                    NextrackImport.TryProperty(meta, "pagination", out var pagination))
                {
                    hasNext = NextrackImport.TryProperty(pagination, "hasNextPage", out var next) &&
                              Typed<bool>(next);
                    if (NextrackImport.TryProperty(pagination, "totalPages", out var total))
                    {
                        var pages = Typed<int>(total);
                        if (pages > 0)
                            totalPages = pages;
                    }
                }
                page++;
                // Example: with totalPages 3, paging stops after page 3 even if hasNextPage is
                // still true.
                if (!hasNext || page > totalPages) break;
            }
            // Collections are queried only with the start day's modifiedSince; invoices get one
            // paged sweep per day through end.
            if (collection || day == end.Date) break;
        }
        return rows;
    }
}
