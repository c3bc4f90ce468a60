/*
 * Queries an e-document provider for a taxpayer's registered labels, by tax identifier, document
 * type and alias type. The constructor reads credentials from the company settings and sends them
 * as headers on every request. Query checks the HTTP status, parses the JSON and rejects failed or
 * incomplete answers. Labels and CandidateLabels both call Query and keep only the rows matching
 * the trimmed tax number and alias type. Failures surface as CardRuleException with 502, or with
 * 409 for missing credentials.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed class ErpGibUserClient : IDisposable
{
    private const string Endpoint = "https://portal.edocument-provider.example/edonusum/api/document/getGibUser";
    private const string CredentialsError = "Mükellef servisi kullanıcı adı veya parolayı kabul etmedi. Şirket tanımındaki mükellef kontrol kullanıcı adı/parolasını kontrol edin; bu alanlar boşsa entegratör hesabı kullanılır.";
    private readonly HttpClient http;
    private readonly string endpoint;

    /// <summary>The setting Erp:GibUserEndpoint, when given, replaces the provider's address.</summary>
    internal ErpGibUserClient(IReadOnlyDictionary<string, object?> company, HttpMessageHandler? handler = null, string? endpoint = null)
    {
        // A blank or whitespace override falls back to the built-in address.
        this.endpoint = string.IsNullOrWhiteSpace(endpoint) ? Endpoint : endpoint;
        // Trims the preferred key's value, and uses the trimmed fallback key when that is empty or
        // missing, else "". For example, preferred "  " with fallback " abc" gives "abc".
        static string Text(string preferred, string fallback, IReadOnlyDictionary<string, object?> c)
        {
            var value = Convert.ToString(c.GetValueOrDefault(preferred))?.Trim();
            return string.IsNullOrEmpty(value) ? Convert.ToString(c.GetValueOrDefault(fallback))?.Trim() ?? "" : value;
        }

        var username = Text("MukellefKontrolEntegratorUserName", "EntegratorKullaniciAdi", company);
        var password = Text("MukellefKontrolEntegratorParola", "EntegratorSifre", company);
        // Both values must be non-empty after the fallback, or construction fails before any
        // HttpClient exists.
        if (username == "" || password == "")
            throw new CardRuleException("Şirket mükellef kontrol kullanıcı adı ve parolası tamamlanmalıdır.", 409);
        // A supplied handler is used as given; the default handler does not follow redirects and
        // decompresses gzip and deflate.
        var effective = handler ?? new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };
        // Responses larger than 10,000,000 bytes fail while buffering.
        http = new HttpClient(effective) { Timeout = TimeSpan.FromSeconds(60), MaxResponseContentBufferSize = 10_000_000 };
        http.DefaultRequestHeaders.Add("username", username);
        http.DefaultRequestHeaders.Add("password", password);
    }

    /// <summary>
    /// These records are filled by case-insensitive property matching in Query.
    /// </summary>
    internal sealed record GibResponse(bool? IsOk, string? Message, GibUser[] GibUserList);
    internal sealed record GibUser(string Identifier, string Alias, string? Title, string Type, string? FirstCreationTime, string? AliasCreationTime, string EtiketKayitTuru);

    internal async Task<GibResponse> Query(string tax, string document, string alias, CancellationToken ct)
    {
        // Every query value is URL-escaped, and the tax number is trimmed first.
        using var response = await http.GetAsync(
            $"{endpoint}?aliasType={Uri.EscapeDataString(alias)}&documentType={Uri.EscapeDataString(document)}&identifier={Uri.EscapeDataString(tax.Trim())}", ct);
        // 401 and 403 are checked before the generic non-success case, so they report the
        // credentials message.
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new CardRuleException(CredentialsError, 502);
        if (!response.IsSuccessStatusCode)
            throw new CardRuleException($"Mükellef servisi isteği reddetti (HTTP {(int)response.StatusCode}).", 502);
        // Only JSON parse errors are mapped here; other read failures propagate unchanged.
        GibResponse? parsed;
        try
        {
            var raw = await response.Content.ReadAsStringAsync(ct);
            parsed = JsonSerializer.Deserialize<GibResponse>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            throw new CardRuleException("Mükellef servisinden geçerli bir yanıt alınamadı; mevcut kart korunacak.", 502);
        }
        // A null result, or an IsOk that is false or missing, lands here. The message is searched
        // case-insensitively for known credential phrases.
        if (parsed?.IsOk != true)
        {
            var message = parsed?.Message ?? "";
            if (message.Contains("Yetkisiz kullanıcı", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("Kullanıcı adı veya şifre hatalı", StringComparison.OrdinalIgnoreCase))
                throw new CardRuleException(CredentialsError, 502);
            throw new CardRuleException("Mükellef servisi sorguyu tamamlayamadı; mevcut kart korunacak.", 502);
        }
        // A single row missing a required field rejects the whole answer rather than being
        // skipped.
        if (parsed.GibUserList?.Any(row => row is null || row.Identifier is null || row.Type is null || row.Alias is null) == true)
            throw new CardRuleException("Mükellef servisinden eksik etiket bilgisi alındı; mevcut kart korunacak.", 502);
        // A missing list becomes empty, so callers can enumerate without null checks.
        return parsed with { GibUserList = parsed.GibUserList ?? [] };
    }

    internal async Task<string[]> Labels(string tax, string document, string alias, CancellationToken ct)
    {
        var parsed = await Query(tax, document, alias, ct);
        // Matching is exact and case-sensitive, and aliases are not trimmed. Empty aliases are
        // dropped and duplicates removed, so "A","A","" gives ["A"].
        return parsed.GibUserList.Where(row => row.Identifier == tax.Trim() && row.Type == alias)
            .Select(row => row.Alias).Where(value => value != "").Distinct().ToArray();
    }

    internal async Task<TaxpayerLabelRules.Candidate[]> CandidateLabels(string tax, string document, string alias, CancellationToken ct)
    {
        var parsed = await Query(tax, document, alias, ct);
        // Whitespace-only aliases are dropped and the rest trimmed, duplicates kept, each paired
        // with its parsed alias creation time.
        return parsed.GibUserList.Where(row => row.Identifier == tax.Trim() && row.Type == alias && !string.IsNullOrWhiteSpace(row.Alias))
            .Select(row => new TaxpayerLabelRules.Candidate(row.Alias.Trim(), TaxpayerLabelRules.ParseTime(row.AliasCreationTime))).ToArray();
    }

    public void Dispose() => http.Dispose();
}
