/*
 * Fetches treatment or collection documents from the Medica HTTP service for a day range and
 * parses them with MedicaImport.Parse. The mode and the Auth token are checked before any request
 * is sent, and the call runs under a three-minute deadline. Failed connections, non-success HTTP
 * status and bad JSON become CardRuleException with 502; a timeout becomes 504.
 */
using Allevik.Platform.Application;
using Newtonsoft.Json;

namespace Allevik.Platform.Server;

internal sealed class MedicaClient(HttpClient http)
{
    internal async Task<List<MedicaDocument>> List(string token, int mode, DateTime start, DateTime end, CancellationToken ct)
    {
        // Mode 0 selects treatments and 1 selects collections; the dates are compared by day only,
        // so their time parts never make a range invalid.
        if (mode is < 0 or > 1 || start.Date > end.Date) throw new ArgumentException("Medica aktarım türü veya tarih aralığı geçersiz.");
        if (token is null || token.Any(c => c is '\0' or '\n' or '\r')) throw new ArgumentException("Medica token başlık değeri geçersiz.");
        // Mode 1 sends whole-day bounds, so a single-day range becomes 00:00:00 through 23:59:00
        // of that day, while mode 0 sends bare dates.
        var startText = start.Date.ToString(mode == 0 ? "yyyy-MM-dd" : "yyyy-MM-dd 00:00:00", System.Globalization.CultureInfo.InvariantCulture);
        var endText = end.Date.ToString(mode == 0 ? "yyyy-MM-dd" : "yyyy-MM-dd 23:59:00", System.Globalization.CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(ServiceAddress + (mode == 0 ? "GetAllTreatments" : "GetAllCollections") + "?StartDate=" + Uri.EscapeDataString(startText) + "&EndDate=" + Uri.EscapeDataString(endText)));
        // Header validation can throw FormatException, which is reported as the same invalid-token
        // error.
        try { request.Headers.Add("Auth", token); }
        catch (FormatException) { throw new ArgumentException("Medica token başlık değeri geçersiz."); }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(3));
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            if (!response.IsSuccessStatusCode) throw new CardRuleException($"Medica servisi isteği tamamlamadı (HTTP {(int)response.StatusCode}).", 502);
            var body = await response.Content.ReadAsStringAsync(deadline.Token);
            return MedicaImport.Parse(body, mode);
        }
        catch (JsonException) { throw new CardRuleException("Medica servisi geçersiz JSON yanıtı döndürdü.", 502); }
        catch (HttpRequestException) { throw new CardRuleException("Medica servisine bağlanılamadı.", 502); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new CardRuleException("Medica yanıt süresi doldu.", 504); }
    }
    internal const string ServiceAddress = "http://webhook.vendor.example/Medica/";
}
internal sealed record MedicaExecute(string Ticket);
internal sealed record MedicaEdit(string Ticket, string RecordNumber);
