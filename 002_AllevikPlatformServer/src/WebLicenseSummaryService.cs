/*
 * Builds the license summary served at GET /api/licensing/summary. For membership-account users
 * whose package claim is 0 to 2, the summary comes from claims alone. Otherwise the current
 * license state is read and turned into a summary using the package catalog, and the stored
 * customer name and session-view permission are added. The SOAP information call is made only when
 * the customer name or update end is still missing, and a failed call leaves the partial summary
 * in place.
 */
namespace Allevik.Platform.Server;

using System.Net.Http;
using System.Security.Claims;
using System.Xml;
using Allevik.Platform.Application;
using Allevik.Platform.Contracts;
using static WebLicenseSoapClient;

internal static class WebLicenseSummaryService
{
    /// <summary>
    /// Keys longer than 15 keep their first 10 and last 5 characters with stars between, so a
    /// 20-character key shows 10 characters, 5 stars and 5 characters. Keys of 15 characters or
    /// fewer become all stars, and null or empty keys give null.
    /// </summary>
    internal static string? MaskLicenseKey(string? key) => string.IsNullOrEmpty(key) ? null
        : key.Length > 15 ? $"{key[..10]}{new string('*', key.Length - 15)}{key[^5..]}"
        : new string('*', key.Length);
    internal static WebLicenseSummary Create(WebSoapLicenseState state, LicenseSeat seat)
    {
        var rawValidUntil = state.LicenseExpiresUtc?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Without settings the summary carries a fixed package text and no modules, but it still
        // reports seat counts, expiry and the masked key.
        if (state.Settings is not { } settings)
            return new("Paket bilgisi merkezde tanımlanmamış", seat.Limit, seat.Used, null, [], state.LicenseExpiresUtc)
            { VersionUpdateEnd = rawValidUntil, MaskedLicenseKey = MaskLicenseKey(state.LicenseId) };
        WebLicensePackageCatalog.Resolve(settings);
        // The package's base modules are joined with the names of options whose Id appears in
        // EkModuller, and duplicates are dropped ignoring case.
        var modules = WebLicensePackageCatalog.BaseModules(settings.Paket)
            .Concat(WebLicensePackageCatalog.Options()
                .Where(x => settings.EkModuller.Contains(x.Id))
                .Select(x => x.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new(WebLicensePackageCatalog.Packages[settings.Paket], seat.Limit, seat.Used,
            settings.MobilKullaniciSayisi, modules, state.LicenseExpiresUtc)
        { VersionUpdateEnd = rawValidUntil, MaskedLicenseKey = MaskLicenseKey(state.LicenseId) };
    }
    /// <summary>
    /// Only fills gaps, so a non-blank customer name or a non-null update end already on the
    /// summary is kept.
    /// </summary>
    internal static WebLicenseSummary WithInformation(WebLicenseSummary summary, LicenseInformation information) => summary with
    {
        CustomerName = string.IsNullOrWhiteSpace(summary.CustomerName) ? information.CustomerName : summary.CustomerName,
        VersionUpdateEnd = summary.VersionUpdateEnd ?? information.VersionUpdateEnd
    };
    internal static void Map(WebApplication app) => app.MapGet("/api/licensing/summary", async (
        HttpContext context, WebServerLicense license, WebSoapLicenseStore states, WebLicenseSoapClient soap,
        ErpIdentityService identities, Microsoft.Extensions.Logging.ILogger<WebServerLicense> logger, CancellationToken ct) =>
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!context.User.HasClaim(c => c.Type == "erpUserId")) return Results.Unauthorized();
        // Answers 503 when the webLicenseSeat item is absent or the seat is not allowed.
        if (context.Items["webLicenseSeat"] is not LicenseSeat seat || !seat.Allowed) return Results.StatusCode(503);
        if (context.User.HasClaim(c => c.Type == "membershipAccount") &&
            int.TryParse(context.User.FindFirst("webLicensePackage")?.Value, out var package) &&
            package is >= 0 and <= 2)
        {
            // Package 2 receives every option name, while packages 0 and 1 get only their base
            // modules.
            var devices = WebLicensePackageCatalog.BaseModules(package)
                .Concat(package == 2 ? WebLicensePackageCatalog.Options().Select(o => o.Name) : []);
            return Results.Ok(new WebLicenseSummary(new[] { "Basic", "Standart", "Profesyonel" }[package], seat.Limit, seat.Used,
                null, devices.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), null)
            { MaskedLicenseKey = MaskLicenseKey(context.User.FindFirst("webLicenseId")?.Value) });
        }
        if ((await license.CurrentState(ct)) is not { } state) return Results.StatusCode(503);
        // The empty with expression works on a copy, so the assignments below never change the
        // record that Create returned.
        var response = Create(state, seat) with { };
        response.CustomerName = await states.CustomerName(state.LicenseId, ct);
        response.CanViewSessions = await WebActiveSessions.CanRead(context, identities, ct);
        // Cancellation of the request is rethrown. Network, timeout and parse errors only log the
        // exception type, and the summary is returned without the SOAP details.
        if (string.IsNullOrWhiteSpace(response.CustomerName) || response.VersionUpdateEnd is null)
            try { response = WithInformation(response, await soap.Information(state.LicenseId, ct, false)); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or XmlException)
            { logger.LogWarning("Web App license customer details unavailable. ErrorType {ErrorType}", ex.GetType().Name); }
        return Results.Ok(response);
    });
}
