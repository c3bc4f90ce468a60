/*
 * Sends an authenticated GET to a remote service for one of four transfer kinds over a date range
 * and parses the JSON reply into documents; it also defines the records used for Excel preview,
 * execute and edit requests and for card changes. Address normalizes and checks the base URI, and
 * List uses it after checking its inputs.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using Allevik.Platform.Application;
using Newtonsoft.Json;

namespace Allevik.Platform.Server;

internal sealed class DalberaClient(HttpClient http)
{
    internal static Uri Address(string value)
    {
        // Şema eksik ise http varsayılır.
        value = value.Trim();
        if (!value.Contains("://")) value = "http://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? result) || result.Scheme is not ("http" or "https")
            || result.UserInfo != "" || result.Query != "" || result.Fragment != "")
            throw new ArgumentException("Dalbera servis adresi geçersiz.");
        return result;
    }

    internal async Task<List<DalberaDocument>> List(string address, string user, string password,
        int mode, DateTime start, DateTime end, CancellationToken ct)
    {
        // The token is reassigned to the linked one, so the three-minute cap covers both the send
        // and the body read, and caller cancellation still applies.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromMinutes(3));
        ct = deadline.Token;
        // The mode must be 0 to 3 because it indexes the type-code array and chooses the action;
        // all checks run before any network call.
        if (mode is < 0 or > 3 || start > end || start.Year < 1753 || end.Year > 9999)
            throw new ArgumentException("Dalbera aktarım türü veya tarih aralığı geçersiz.");
        if (string.IsNullOrWhiteSpace(user))
            throw new ArgumentException("Kullanıcı adı boş olamaz.");
        // These values become HTTP header values, so CR, LF and NUL are refused.
        if (user.Any(c => c is '\0' or '\n' or '\r') || password.Any(c => c is '\0' or '\n' or '\r'))
            throw new ArgumentException("Dalbera bağlantı kimlik bilgilerinde geçersiz HTTP başlık karakteri var.");
        string action = mode == 1 ? "NSLinkProductSlips/GetProductSlipsByFilter"
            : mode == 2 ? "NSLinkCurrAccSlips/GetCurrAccSlipsByFilter"
            : mode == 3 ? "NSLinkSafeDepositTransactions/GetSafeDepositTransactionsByFilter"
            : "NSLinkOrderSlips/GetOrderSlipsByFilter";
        // The mode selects the code by position, for example mode 2 gives 2.
        int family = (new[] { 110, 10, 2, 0 })[mode];
        using HttpRequestMessage request = new(HttpMethod.Get,
            new Uri(Address(address), $"/ASBA6WebApi/api/{action}" +
            $"?StartDate={start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" +
            $"&EndDate={end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}&Types={family}"));
        // Only the user name is trimmed; the password is sent exactly as given.
        request.Headers.Add("reqUserName", user.Trim());
        request.Headers.Add("reqPassword", password);
        request.Headers.Accept.ParseAdd("application/json");
        using HttpResponseMessage response = await http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct);
        // Any upstream failure is reported as 502, with the upstream status kept in the message.
        if (!response.IsSuccessStatusCode)
            throw new CardRuleException($"Dalbera servisi isteği tamamlamadı (HTTP {(int)response.StatusCode}).",
                (int)HttpStatusCode.BadGateway);
        // Only JSON errors are turned into 502; other exceptions pass through unchanged.
        try
        {
            string body = await response.Content.ReadAsStringAsync(ct);
            return DalberaImport.Parse(body, mode);
        }
        catch (JsonException)
        {
            throw new CardRuleException("Dalbera servisi geçersiz JSON yanıtı döndürdü.",
                (int)HttpStatusCode.BadGateway);
        }
    }
}

internal sealed record DalberaExcelPreview(DalberaExcelTable Table, DalberaExcelOptions Options);

internal sealed record DalberaExcelExecute(string Ticket);

internal sealed record DalberaExcelEdit(string Ticket, string RecordNumber);

internal sealed record DalberaExcelSnapshot(DalberaExcelGroup Group, DalberaExcelOptions Options,
    DateTime Today, string State, string Authority, long Expiry, string Nonce, string? ManualNumber = null);

internal sealed record DalberaExcelCard(string Table, string Key,
    Dictionary<string, object?>? Original, Dictionary<string, object?> Values)
{
    /// <summary>
    /// Zero marks a new card; for an existing one the Key entry must be present in Original.
    /// </summary>
    internal int Id => Original is null ? 0 : Convert.ToInt32(Original[Key]);

    /// <summary>
    /// Values override Original on equal keys: {Kodu:"A", Id:5} with {Kodu:"B"} gives {Kodu:"B",
    /// Id:5}.
    /// </summary>
    internal Dictionary<string, object?> Projected => Original is null
        ? new(Values)
        : Original.Concat(Values).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value);

    /// <summary>
    /// New cards are identified by a hash of Kodu, plus Adi only for the Plasiyer table.
    /// </summary>
    internal string Identity => $"{Table}:{(Id > 0 ? Id.ToString() : "new:" + IntegrationRecordValues.Hash(new[] {
        Convert.ToString(Values.GetValueOrDefault("Kodu")),
        Table == "Plasiyer" ? Convert.ToString(Values.GetValueOrDefault("Adi")) : "" })

    )}";
}
