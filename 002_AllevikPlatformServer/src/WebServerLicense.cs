/*
 * Decides whether the web server may run under a license by combining a stored license state with
 * a SOAP license-center check. The license id is resolved from the selected SOAP state, then the
 * installation store, then configuration. ValidateDetailed reads the stored state for that id
 * together with the server and SQL identity, refreshes it through RefreshCore when the rules call
 * for it, and turns it into a decision and a user-facing message via Validation. RefreshCore makes
 * the remote call inside states.Update, so reading the old state, the SOAP exchange and choosing
 * the state to keep all happen in one update callback. Offline warnings are derived from the time
 * of the last successful center verification, either passed in or read from a claim on the
 * signed-in user.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// Collaborators are captured as primary-constructor parameters and used only by the instance
/// methods; the static helpers work from their arguments alone.
/// </summary>
internal sealed class WebServerLicense(IConfiguration configuration,
    ErpDatabaseSettings settings,
    WebServerLicenseStore installation,
    WebSoapLicenseStore states,
    WebLicenseServerInfo info,
    WebLicenseSoapClient soap,
    ILogger<WebServerLicense> logger)
{
    /// <summary>
    /// Returns a warning only inside a window that starts 4 days after the last success and ends
    /// just before the offline tolerance runs out; outside it the result is null.
    /// </summary>
    internal static string OfflineWarning(DateTimeOffset lastSuccess, DateTimeOffset now)
    {
        var used = now - lastSuccess;
        if (used < TimeSpan.FromDays(4) || used >= WebSoapLicenseRules.OfflineTolerance) return null;
        // Remaining days round up, so with 2.3 days left before last success plus tolerance, the
        // message reports 3.
        var remaining = (int)Math.Ceiling((lastSuccess.Add(WebSoapLicenseRules.OfflineTolerance) - now).TotalDays);
        return $"Lisans merkezine erişim kesilmiş. " +
               $"İnternet bağlantısını ve lisans servisini kontrol edin. " +
               $"Son başarılı merkez doğrulamasından bu yana en az 4 gün geçti. " +
               $"Çevrimdışı kullanım süresinin dolmasına {remaining} gün kaldı. " +
               $"Girişiniz devam ediyor; süre dolmadan merkez bağlantısını düzeltin.";
    }

    /// <summary>
    /// The claim must be in round-trip "O" format; a missing or unparsable claim gives null, so no
    /// warning is shown.
    /// </summary>
    internal static string OfflineWarning(ClaimsPrincipal user)
    {
        if (!DateTimeOffset.TryParseExact(user.FindFirst("webLicenseVerifiedUtc")?.Value,
            "O", CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastSuccess))
        {
            return null;
        }
        return OfflineWarning(lastSuccess, DateTimeOffset.UtcNow);
    }





    /// <summary>
    /// Returns a message for the first problem found, or null when the license id, authority URL
    /// and SOAP namespace are usable. A supplied licenseId takes the place of Licensing:LicenseId,
    /// which lets Refresh pass a placeholder to check only the other settings.
    /// </summary>
    internal static string ConfigurationProblem(IConfiguration configuration, string licenseId = null)
    {
        if (string.IsNullOrWhiteSpace(licenseId ?? configuration["Licensing:LicenseId"]))
            return "Sunucu lisans kurulumu tamamlanmamış. " +
                   "Licensing:LicenseId veya SQL aktivasyon kaydı gereklidir.";

        // The 100-character limit matches the length check in ValidateDetailed.
        if ((licenseId ?? configuration["Licensing:LicenseId"]).Length > 100)
            return "Lisans anahtarı en fazla 100 karakter olmalıdır.";

        if (!Uri.TryCreate(configuration["Licensing:AuthorityUrl"], UriKind.Absolute, out var authority)
            || !string.IsNullOrEmpty(authority.UserInfo)
            || (authority.Scheme != "https" && (authority.Scheme != "http"
                || !configuration.GetValue<bool>("Licensing:AllowHttp"))))
            return "Licensing:AuthorityUrl için geçerli bir HTTPS SOAP servis adresi tanımlanmalıdır. " +
                   "Geçici HTTP kullanımı Licensing:AllowHttp ile ayrıca açılmalıdır.";

        // A missing namespace falls back to tempuri, which must still parse as an absolute URI.
        var soapNamespace = configuration["Licensing:SoapNamespace"] ?? "http://tempuri.org/";
        if (!Uri.TryCreate(soapNamespace, UriKind.Absolute, out _))
            return "Licensing:SoapNamespace geçersiz.";

        return null;
    }

    internal async Task<string> LicenseId(CancellationToken ct)
    {
        var selected = await states.SelectedLicense(ct);
        // Each later source is used only when the earlier one yields null; an empty string is not
        // null and stops the chain.
        return selected ?? await installation.ActiveLicense(ct) ?? configuration["Licensing:LicenseId"];
    }

    internal async Task<WebSoapLicenseState> CurrentState(CancellationToken ct)
    {
        var id = await LicenseId(ct);
        // A blank id returns null without touching the store.
        return string.IsNullOrWhiteSpace(id) ? null : await states.Read(id, ct);
    }

    /// <summary>
    /// Returns null unless WebSoapLicenseRules.CanUse accepts the state for this id, server and SQL
    /// identity at the current time.
    /// </summary>
    private static ServerLicenseDecision Decision(WebSoapLicenseState state, string id, string server, string sql)
    {
        var now = DateTimeOffset.UtcNow;
        if (!WebSoapLicenseRules.CanUse(state, id, server, sql, now)) return null;

        var deadline = state.LastSuccessUtc.Value.Add(WebSoapLicenseRules.OfflineTolerance);
        // The deadline is the earlier of last success plus offline tolerance and license expiry;
        // an expiry falling before the offline limit becomes the deadline.
        if (state.LicenseExpiresUtc is { } expiry && expiry < deadline) deadline = expiry;
        // The id is stored in the decision through WebSoapLicenseStore.Handle, and WebPackage is
        // null when the state has no settings.
        return new(WebSoapLicenseStore.Handle(id), "", server, sql, true, state.LastSuccessUtc.Value, deadline, state.UserLimit)
        { WebPackage = state.Settings?.Paket };
    }

    internal async Task<ServerLicenseDecision> Validate(CancellationToken ct, string activationLicenseId = null, string erpUser = null)
        => (await ValidateDetailed(ct, activationLicenseId, erpUser)).Decision;

    /// <summary>
    /// Returns an empty result when the ERP database is not configured or the id is blank or longer
    /// than 100 characters. An activation id forces a remote check, and a decision is built only if
    /// the center answered AKTIF and the new state is usable.
    /// </summary>
    internal async Task<WebLicenseValidation> ValidateDetailed(CancellationToken ct, string activationLicenseId = null, string erpUser = null)
    {
        if (!settings.Configured) return new(null, null);
        try
        {
            var id = activationLicenseId ?? await LicenseId(ct);
            if (string.IsNullOrWhiteSpace(id) || id.Length > 100) return new(null, null);
            var (server, sql) = await info.Identity(ct);
            if (activationLicenseId is not null)
            {
                var activation = await RefreshCore(id, force: true, erpUser, ct);
                return new(activation.Accepted ? Decision(activation.State, id, server, sql) : null, null);
            }

            var state = await states.Read(id, ct);
            // When no refresh is due or the configuration is invalid, the stored state is
            // evaluated as it is.
            if (WebSoapLicenseRules.ShouldRefresh(state, id, server, sql, DateTimeOffset.UtcNow)
                && ConfigurationProblem(configuration, id) is null)
                state = (await RefreshCore(id, force: false, erpUser: null, ct)).State;
            return Validation(state, id, server, sql);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception error)
        {
            // Cancellation by the caller propagates; any other failure, including a cancellation
            // not tied to ct, is audited and logged by type and SQL error number only, and yields
            // a null decision with a message separating SQL failures from other read errors.
            WebAppAudit.RecordFailure(error);
            logger.LogWarning("Web App SOAP license validation unavailable. ErrorType {ErrorType} SqlNumber {SqlNumber}",
                error.GetType().Name, (error as SqlException)?.Number);
            return new(null, error is SqlException
                ? "Lisans kontrolü için SQL veritabanına erişilemiyor. Bağlantıyı kontrol edip yeniden deneyin. Bu hata lisansın iptal edildiği anlamına gelmez."
                : "Lisans doğrulama kaydı şu anda okunamıyor. Sunucu hata kaydını kontrol edip yeniden deneyin.");
        }
    }

    internal static WebLicenseValidation Validation(WebSoapLicenseState state, string id, string server, string sql)
    {
        var decision = Decision(state, id, server, sql);
        // An AKTIF state bound to this id, server and SQL identity but rejected by the rules is
        // checked for an expired offline window.
        if (decision is null
            && state?.Status == "AKTIF"
            && state.LastSuccessUtc is { } lastSuccess
            && state.LicenseId == id
            && state.ServerIdentity == server
            && state.SqlIdentity == sql)
        {
            // The login-blocked message applies only when the tolerance has passed and the license
            // itself has not expired or has no expiry.
            if (DateTimeOffset.UtcNow >= lastSuccess.Add(WebSoapLicenseRules.OfflineTolerance)
                && (state.LicenseExpiresUtc is not { } expiry || DateTimeOffset.UtcNow < expiry))
            {
                return new(null,
                    "Lisans merkezine erişim kesilmiş. İnternet bağlantısını ve lisans servisini kontrol edin. " +
                    "Son başarılı merkez doğrulamasından itibaren 7 günlük çevrimdışı kullanım süresi dolduğu için giriş yapılamıyor. " +
                    "Programa giriş yapılması bu süreyi yenilemez; süre yalnız başarılı merkez doğrulamasıyla yenilenir. " +
                    "Bağlantı düzeldikten sonra yeniden giriş deneyin.");
            }
        }

        // Any other null decision with status AKTIF or BEKLIYOR is reported as a temporary
        // failure; other statuses or a null state give no message, and an accepted decision never
        // carries one.
        var temporary = decision is null
            && (state?.Status is "AKTIF" or "BEKLIYOR");
        return new(decision, temporary
            ? "Lisans merkeziyle doğrulama tamamlanamadı. İnternet bağlantısı yavaş veya servis geçici olarak erişilemiyor olabilir. " +
              "Lütfen tekrar deneyin. Mevcut lisans kaydı korunmuştur."
            : null);
    }

    internal async Task<WebSoapLicenseState> Refresh(CancellationToken ct)
    {
        // The placeholder id checks the settings that do not depend on the id before the real id
        // is resolved and checked too.
        if (!settings.Configured || ConfigurationProblem(configuration, "installation-pending") is not null) return null;
        var id = await LicenseId(ct);
        if (string.IsNullOrWhiteSpace(id) || ConfigurationProblem(configuration, id) is not null) return null;
        return (await RefreshCore(id, force: false, erpUser: null, ct)).State;
    }

    private async Task<(WebSoapLicenseState State, bool Accepted)> RefreshCore(string id, bool force, string erpUser, CancellationToken ct)
    {
        if (ConfigurationProblem(configuration, id) is not null) return (null, false);
        var identity = await info.Identity(ct);
        var accepted = false;
        // The callback receives the previous state and returns the one to keep; accepted is set
        // inside it and read only after Update completes.
        var state = await states.Update(id, async old =>
        {
            var now = DateTimeOffset.UtcNow;
            // An unforced call that the rules say is not due keeps the old state untouched.
            if (!force && !WebSoapLicenseRules.ShouldRefresh(old, id, identity.Server, identity.Sql, now)) return old;
            // A server or SQL identity change without force is recorded as SUNUCU_UYUSMAZLIGI with
            // a zero user limit and no remote call; a forced call goes on to contact the center
            // instead.
            if (old is not null && (old.ServerIdentity != identity.Server || old.SqlIdentity != identity.Sql)
                && !force)
                return old with { Status = "SUNUCU_UYUSMAZLIGI", UserLimit = 0, LastAttemptUtc = now };

            var request = await info.Request(id, identity.Server, identity.Sql, force, erpUser, ct);
            try
            {
                var response = await soap.Check(request, ct);
                var fresh = WebSoapLicenseRules.Apply(old, request, response, DateTimeOffset.UtcNow);
                // Acceptance needs both an AKTIF answer and a state that CanUse accepts right
                // after applying the response.
                accepted = response.Durum == "AKTIF"
                    && WebSoapLicenseRules.CanUse(fresh, id, identity.Server, identity.Sql, DateTimeOffset.UtcNow);
                return fresh;
            }
            catch (Exception error) when (error is HttpRequestException
                || (error is OperationCanceledException && !ct.IsCancellationRequested))
            {
                // HTTP failures and timeouts not caused by ct count as the center being offline,
                // so the Offline result is kept and accepted stays false.
                logger.LogWarning("Web App license center offline; last successful verification remains unchanged.");
                return WebSoapLicenseRules.Offline(old, id, identity.Server, identity.Sql, DateTimeOffset.UtcNow);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error) when (error is InvalidDataException or XmlException or InvalidOperationException)
            {
                // Malformed or rejected responses take the same Offline path, so a bad reply is
                // handled like an unreachable center.
                logger.LogWarning("Web App license center response rejected. ErrorType {ErrorType}",
                    error.GetType().Name);
                return WebSoapLicenseRules.Offline(old, id, identity.Server, identity.Sql, DateTimeOffset.UtcNow);
            }
        }, ct);
        return (state, accepted);
    }
}
