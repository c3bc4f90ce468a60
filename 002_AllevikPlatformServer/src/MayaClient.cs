using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class MayaClient
{
    /// <summary>
    /// Lists one day's documents of the given mode (0 sales, 1 purchase invoices, 2 collections)
    /// from the Maya service. The API key goes in a header; the HTTP user, when set, as basic
    /// authentication. Renew asks the service to read the day again instead of its cached copy.
    /// </summary>
    internal async Task<List<MayaDocument>> ListDay(string address, string key, string httpUser, string httpPassword, int mode, DateTime day, bool renew, CancellationToken ct)
    {
        if (key.IndexOfAny(['\r', '\n', '\0']) >= 0) throw new ArgumentException("Maya API anahtarının biçimi geçersiz.");
        var dayText = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var uri = new Uri(Address(address), $"{(mode == 2 ? "receivables" : "invoices")}?day={dayText}&type={mode}&renew={(renew ? "true" : "false")}");
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Accept.Add(new("application/json"));
        request.Headers.Add("X-Api-Key", key);
        if (!string.IsNullOrEmpty(httpUser))
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(httpUser + ":" + httpPassword)));
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new CardRuleException($"Maya servisi isteği tamamlamadı (HTTP {(int)response.StatusCode}).", 502);
        JsonDocument payload;
        try { payload = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct); }
        catch (JsonException) { throw new CardRuleException("Maya servisi geçersiz yanıt döndürdü.", 502); }
        using var document = payload;
        try { return MayaImport.Parse(document.RootElement, mode, $"{dayText}:{mode}"); }
        catch (Exception error) when (error is ArgumentException or ArithmeticException) { throw new CardRuleException(error.Message, 502); }
    }
}
