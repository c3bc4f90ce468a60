using System.Security.Cryptography;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// One company's working calendar that the update window is taken from.
/// </summary>
internal sealed record UpdateCalendarBinding(int CompanyId, int CalendarId);
/// <summary>
/// The stored row of dbo.WebUpdatePolicy (Id=1).
/// </summary>
internal sealed record AutomaticUpdatePolicy(bool Enabled, string ManifestUrl, string PublicKeyPem, UpdateCalendarBinding[] Calendars, int? NotificationCompanyId);
/// <summary>
/// Scope is the "user:company" pair the page was opened under; Version the ConfigVersion it read.
/// </summary>
internal sealed record AutomaticUpdatePolicySave(string Scope, string Version, AutomaticUpdatePolicy Policy);
internal sealed record AutomaticUpdateRetry(string Scope, Guid RunId);

internal static class AutomaticUpdatePolicyRules
{
    /// <summary>
    /// Every binding names a known company once. An enabled policy needs a signed manifest address
    /// (HTTPS, or HTTP to this machine), a readable public key, a notification company and a
    /// calendar for every company in <paramref name="active"/>.
    /// </summary>
    internal static void Validate(AutomaticUpdatePolicy policy, IEnumerable<int> companies, int[]? active = null)
    {
        var known = companies.ToHashSet();
        if (policy.Calendars is null || policy.ManifestUrl is null || policy.PublicKeyPem is null) throw new ArgumentException("Güncelleme ayarları geçersiz.");
        if (policy.Calendars.Any(c => !known.Contains(c.CompanyId)) || policy.Calendars.GroupBy(c => c.CompanyId).Any(g => g.Count() > 1)) throw new CardRuleException("Takvim seçimi bilinmeyen veya tekrarlanan şirket içeriyor.", 400);
        if (policy.NotificationCompanyId is { } mail && !known.Contains(mail)) throw new CardRuleException("Bildirim şirketi bulunamadı.", 400);
        if (policy.ManifestUrl.Length > 0 && (!Uri.TryCreate(policy.ManifestUrl, UriKind.Absolute, out var uri) || uri.UserInfo.Length != 0 || (uri.Scheme != "https" && (uri.Scheme != "http" || !uri.IsLoopback)))) throw new CardRuleException("Güncelleme adresi HTTPS veya yerel HTTP olmalıdır.", 400);
        if (policy.PublicKeyPem.Length > 0) { using var key = ECDsa.Create(); key.ImportFromPem(policy.PublicKeyPem); }
        if (!policy.Enabled) return;
        if (policy.ManifestUrl.Length == 0 || policy.PublicKeyPem.Length == 0 || policy.NotificationCompanyId is null) throw new CardRuleException("Güncelleme adresi, açık imza anahtarı ve SMTP şirketini tanımlayınız.", 400);
        if (active != null && active.Any(id => policy.Calendars.All(c => c.CompanyId != id))) throw new CardRuleException("Güncelleme için bütün şirketlerin etkin takvimleri seçilmelidir.", 400);
    }
}

internal static class AutomaticUpdateSchedule
{
    /// <summary>
    /// The same rule as the `hasHours` column of AutomaticUpdateService.Choices: active, valid on
    /// <paramref name="day"/>, with weekly hours or hours on an open exception.
    /// </summary>
    internal static bool HasHours(BusinessHoursCalendar calendar, DateOnly day)
    {
        var date = day.ToDateTime(TimeOnly.MinValue);
        return calendar.Active && calendar.ValidFrom.Date <= date && (calendar.ValidTo is null || calendar.ValidTo.Value.Date >= date) && (calendar.WeeklyHours > 0 || calendar.ExceptionHours > 0);
    }
}
