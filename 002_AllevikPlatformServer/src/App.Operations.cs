/*
 * Handles central support tickets for the active company and user, including a version-and-support
 * offer request raised when the licence's version-update end is close. Every public operation
 * first calls the access object's Demand, Write or Allowed check for "26-2-2" before touching
 * licence or ticket data, and demo sessions get empty results without calling the ticket client.
 * Ticket lookups, creation and replies all go through the licence id from License, which fails
 * with 409 when it is blank. Creation and replies write one audit row before and one after the
 * remote call, each in its own company-database transaction.
 */
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
using System.IO;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace Allevik.Platform.Server;
sealed class CrmTicketService
{
    /// <summary>
    /// Static, so it is shared by every instance in the process: it lets only one offer request at
    /// a time run the duplicate check and the create, so two concurrent requests cannot both find
    /// no ticket and both create one.
    /// </summary>
    static readonly SemaphoreSlim OfferGate = new(1, 1);
    readonly FormMenu menu;
    readonly CrmAccess access;
    readonly CrmTicketClient client;
    readonly WebServerLicense licenses;
    readonly ErpDatabaseSettings settings;
    readonly WebLicenseSoapClient soap;
    public CrmTicketService(FormMenu menu, CrmAccess access, CrmTicketClient client, WebServerLicense licenses, ErpDatabaseSettings settings, WebLicenseSoapClient soap)
    {
        this.menu = menu;
        this.access = access;
        this.client = client;
        this.licenses = licenses;
        this.settings = settings;
        this.soap = soap;
    }

    /// <summary>
    /// Due only when the end is today or up to seven days ahead: seven days ahead gives 7 and is
    /// due, eight days ahead gives 8 and is not, and a past end gives a negative value and is not
    /// due.
    /// </summary>
    internal static bool OfferDue(DateOnly end, DateOnly today) => end.DayNumber - today.DayNumber is >= 0 and <= 7;

    /// <summary>
    /// Prefers the locally known expiry, formatted yyyy-MM-dd. Only when that is null does it ask
    /// the SOAP client for VersionUpdateEnd. Returns null when there is no current licence state.
    /// </summary>
    async Task<string?> OfferEnd(CancellationToken cancellationToken)
    {
        var state = await licenses.CurrentState(cancellationToken);
        if (state is null) return null;
        return (state.LicenseExpiresUtc?.ToString("yyyy-MM-dd"))
            ?? (await soap.Information(state.LicenseId, cancellationToken, false)).VersionUpdateEnd;
    }

    /// <summary>
    /// Demo sessions skip the lookup, so end is null, TryParse fails and due is false.
    /// </summary>
    internal async Task<object> VersionOffer(CancellationToken cancellationToken)
    {
        await access.Demand("26-2-2", "Ekle", cancellationToken);
        string? end = access.Demo ? null : await OfferEnd(cancellationToken);
        return new { scope = access.Scope, end, due = DateOnly.TryParse(end, out var value) && OfferDue(value, Today()) };
    }
    /// <summary>
    /// Today's date in the Europe/Istanbul zone, so the seven-day window does not move with the
    /// server's own time zone.
    /// </summary>
    static DateOnly Today() => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul").DateTime);

    internal async Task<object> CreateVersionOffer(VersionOfferWrite input, Microsoft.AspNetCore.Http.HttpContext context, CancellationToken cancellationToken)
    {
        // The gate is released in finally, so a thrown rule exception or a cancellation cannot
        // leave later offer requests waiting forever.
        await OfferGate.WaitAsync(cancellationToken);
        try { return await CreateVersionOfferCore(input, context, cancellationToken); }
        finally { OfferGate.Release(); }
    }

    async Task<object> CreateVersionOfferCore(VersionOfferWrite input, Microsoft.AspNetCore.Http.HttpContext context, CancellationToken cancellationToken)
    {
        await access.Write("26-2-2", "Ekle", input.Scope, cancellationToken);
        var end = await OfferEnd(cancellationToken);
        // The end the page showed must still equal the current one and still be due; otherwise the
        // caller gets 409 and must reload.
        if (end != input.End || !DateOnly.TryParse(end, out var date) || !OfferDue(date, Today())) throw new CardRuleException("Versiyon teklif uyarısının tarihi değişti. Sayfayı yenileyin.", 409, null);
        var license = await License(cancellationToken);
        var subject = menu.AktifSirket.Name + " Güncel Versiyon ve Destek Teklif Talebi";
        // A ticket counts as a duplicate when it has the same subject and its body holds this end,
        // this user id and this company code. CRLF is turned into LF first, so the id and code
        // lines match with their trailing "\n" whichever line ending the stored text uses.
        var existing = (await client.List(license, cancellationToken)).FirstOrDefault(t => t.Subject == subject && t.Text.Contains("Versiyon güncelleme sonu: " + end, StringComparison.Ordinal)
            && t.Text.Replace("\r\n", "\n").Contains("Talep eden kullanıcı ID: " + menu.AktifKullanici.Id + "\n", StringComparison.Ordinal)
            && t.Text.Replace("\r\n", "\n").Contains("Şirket kodu: " + menu.SirketNo + "\n", StringComparison.Ordinal));
        // An existing match returns its id with sent = false, and no new ticket is created.
        if (existing is not null) return new { id = existing.Id, sent = false };
        using var company = menu.SirketBaglantisiOlustur();
        var email = await new CrmTicketDefaultsStore(settings).Email(menu.AktifKullanici.Id, company, cancellationToken, true);
        // Line breaks are replaced with spaces so the browser-supplied value stays on one body
        // line and cannot add lines that the duplicate check above would read. It is then cut to
        // 1500 characters.
        var browser = (input.Client ?? "").Replace('\r', ' ').Replace('\n', ' ');
        if (browser.Length > 1500) browser = browser[..1500];
        var text = $"Güncel Versiyon ve Destek Teklif Talebi\nFirma: {menu.AktifSirket.Name}\nŞirket kodu: {menu.SirketNo}\nTalep eden kullanıcı: {menu.AktifKullanici.DisplayName}\nTalep eden kullanıcı ID: {menu.AktifKullanici.Id}\nİletişim e-postası: {email}\nTalep zamanı: {TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow, "Europe/Istanbul"):dd.MM.yyyy HH:mm:ss} (Türkiye)\nVersiyon güncelleme sonu: {end}\nKaynak: Web App\nUygulama sürümü: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version}\nİstemci bağlantı IP: {context.Connection.RemoteIpAddress}\nİstemci bilgileri (tarayıcı bildirimi): {browser}";
        // Goes through Create, which repeats the write check, validates the subject and email, and
        // writes the audit rows.
        return await Create(new CrmTicketWrite(input.Scope, subject, text, email, []), cancellationToken);
    }
    async Task<string> License(CancellationToken cancellationToken)
    {
        var license = await licenses.LicenseId(cancellationToken);
        if (string.IsNullOrWhiteSpace(license)) throw new CardRuleException("Merkez destek hesabının kurulum kimliği bulunamadı.", 409, null);
        return license;
    }
    internal async Task<object> Defaults(CancellationToken cancellationToken)
    {
        await access.Demand("26-2-2", "Ekle", cancellationToken);
        if (access.Demo) return new { email = "", scope = access.Scope };
        using var company = menu.SirketBaglantisiOlustur();
        var email = await new CrmTicketDefaultsStore(settings).Email(menu.AktifKullanici.Id, company, cancellationToken);
        return new { email, scope = access.Scope };
    }
    internal async Task<object> List(CancellationToken cancellationToken)
    {
        await access.Demand("26-2-2", "Oku", cancellationToken);
        var items = access.Demo ? new List<CrmTicket>() : await client.List(await License(cancellationToken), cancellationToken);
        // The create flag reports whether adding is allowed, without failing the list request when
        // it is not.
        return new { items, scope = access.Scope, demo = access.Demo, create = new { allowed = await access.Allowed("26-2-2", "Ekle", cancellationToken) }, note = "Destek talepleri kaynak ERP gibi merkez lisans hesabı kapsamındadır." };
    }
    internal async Task<object> Messages(int id, CancellationToken cancellationToken)
    {
        await access.Demand("26-2-2", "Oku", cancellationToken);
        if (access.Demo) return new { messages = Array.Empty<CrmTicketMessage>() };
        var license = await License(cancellationToken);
        // The requested id must appear in this licence's ticket list, so messages are only fetched
        // for tickets the licence owns.
        if ((await client.List(license, cancellationToken)).All(r => r.Id != id)) throw new ErpAccessDeniedException();
        var messages = await client.Messages(license, id, cancellationToken);
        return new { messages };
    }
    internal async Task<object> Create(CrmTicketWrite input, CancellationToken cancellationToken)
    {
        await access.Write("26-2-2", "Ekle", input.Scope, cancellationToken);
        if (string.IsNullOrWhiteSpace(input.Subject)) throw new CardRuleException("Konu boş bırakılamaz.", 400, null);
        if (string.IsNullOrWhiteSpace(input.Email)) throw new CardRuleException("E-posta iletişim adresi boş bırakılamaz.", 400, null);
        var files = CrmTicketRules.Files(input.Files);
        var license = await License(cancellationToken);
        // The first audit row uses id 0 because the remote id does not exist yet. A failure in
        // client.Create leaves only this request row.
        await Audit(0, "Merkez destek talebi gönderim isteği", cancellationToken);
        // Subject and email are trimmed, and a null text is sent as an empty string.
        var id = await client.Create(license, Actor(), input.Subject.Trim(), input.Text?.Trim() ?? "", input.Email.Trim(), files, cancellationToken);
        await Audit(id, "Merkez destek talebi oluşturuldu", cancellationToken);
        return new { id, created = true };
    }
    internal async Task<object> Reply(CrmTicketReply input, CancellationToken cancellationToken)
    {
        await access.Write("26-2-2", "Ekle", input.Scope, cancellationToken);
        var files = CrmTicketRules.Files(input.Files);
        if (string.IsNullOrWhiteSpace(input.Text) && files.Count == 0) throw new CardRuleException("Mesaj veya ek dosya girin.", 400, null);
        var license = await License(cancellationToken);
        // SingleOrDefault throws if the list returns the id more than once. A missing ticket is
        // reported as access denied.
        var ticket = (await client.List(license, cancellationToken)).SingleOrDefault(r => r.Id == input.Id) ?? throw new ErpAccessDeniedException();
        // Version works as an optimistic check: a ticket changed since the page loaded is rejected
        // with 409 instead of replying to stale content.
        if (ticket.Version != input.Version) throw new CardRuleException("Destek talebi değişti. Yazışmayı yenileyin.", 409, null);
        if (ticket.Closed) throw new CardRuleException("Kapatılmış talebe mesaj gönderilemez. Yalnızca geçmiş yazışmalar incelenebilir.", 400, null);
        await Audit(input.Id, "Merkez destek mesajı gönderim isteği", cancellationToken);
        await client.Reply(license, input.Id, Actor(), input.Text?.Trim() ?? "", files, cancellationToken);
        await Audit(input.Id, "Merkez destek mesajı gönderildi", cancellationToken);
        return new { sent = true };
    }
    string Actor() => menu.AktifKullanici.DisplayName + " · Web App (" + menu.AktifSirket.Name + " Şirketi)";
    async Task Audit(int id, string description, CancellationToken cancellationToken)
    {
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(cancellationToken);
        // If Write throws, the transaction is disposed without being committed, so no partial
        // audit row remains.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken);
        // Logged under 26 and 2 with the ticket id; the last flag is true only for the id-0
        // request row.
        await ErpBusinessLog.Write(connection, transaction, settings.CommandTimeoutSeconds, menu.SirketNo, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, 26, 2, id, description, id == 0, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
}
