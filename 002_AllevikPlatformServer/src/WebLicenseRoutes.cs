using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml;
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Routes of the first installation, reachable before any user or licence exists.
/// </summary>
internal static class FirstInstallRoutes
{
    internal static bool Bootstrap(string method, PathString path) =>
        HttpMethods.IsPost(method) && (path == "/api/installation/update" || path == "/api/installation/complete");

    /// <summary>
    /// By an ERP admin's name and password, since nobody can sign in yet: update runs the database
    /// update as an NDJSON stream, complete creates the first company.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapPost("/api/installation/update", async (FirstInstallInput input, HttpContext context, ErpIdentityService identities,
            FirstInstallStore store, SqlCompanyCatalog companies, CancellationToken ct) =>
        {
            try
            {
                var (user, refusal) = await WebLicenseActivation.Admin(input.UserName, input.Password, context, identities, ct);
                return refusal ?? new DatabaseUpdateStream(store, companies, user!);
            }
            catch (Exception ex) when (ex is SqlException or InvalidOperationException) { return Unavailable(ex); }
        }).AddEndpointFilter<WebLoginAttemptFilter>();
        app.MapPost("/api/installation/complete", async (FirstInstallInput input, HttpContext context, ErpIdentityService identities,
            FirstInstallStore store, CompanyDefaultsProvisioner defaults, CompanyDefinitionCatalog fields, CancellationToken ct) =>
        {
            if (input.Company is not { Code.Length: > 0, Name.Length: > 0 } company) return Results.BadRequest();
            try
            {
                var (user, refusal) = await WebLicenseActivation.Admin(input.UserName, input.Password, context, identities, ct);
                return refusal ?? Results.Ok(await store.Complete(user!, company, defaults, fields, ct));
            }
            catch (CardRuleException ex) { return Results.Problem(ex.Message, statusCode: ex.Status); }
            catch (SqlException ex) when (!WebDatabaseErrors.MissingSchema(ex)) { return Unavailable(ex); }
            catch (InvalidOperationException ex) { return Unavailable(ex); }
        }).AddEndpointFilter<WebLoginAttemptFilter>();
    }

    static IResult Unavailable(Exception ex)
    {
        WebAppAudit.RecordFailure(ex);
        return Results.Problem("SistemDB'ye erişilemiyor. Veritabanı bağlantısını kontrol edin.", statusCode: 503);
    }
}

/// <summary>
/// Routes that activate the server licence: they pass the sign-in gate and the licence check,
/// since no valid licence can exist before them.
/// </summary>
internal static class WebLicenseActivation
{
    internal static bool BootstrapRoute(string method, PathString path) =>
        FirstInstallRoutes.Bootstrap(method, path)
        || HttpMethods.IsGet(method) && path == "/api/licensing/status"
        || HttpMethods.IsPost(method) && (path == "/api/licensing/activate" || path == "/api/licensing/center-login"
            || path == "/api/licensing/center-activate");

    const string Unlicensed = "Sunucu lisansı doğrulanamadı. Modül ve lisans aktivasyonu ekranından bu sunucunun lisansını etkinleştirin.";

    /// <summary>
    /// The activation screen: status reads the licence check; activate takes a licence key with an
    /// ERP admin's name and password, center-login and center-activate a licence centre account.
    /// Activation forces the centre's check of the key, and only a key the centre accepts for this
    /// server becomes the installation's licence.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/licensing/status", async (HttpContext context, WebServerLicense license, ErpDatabaseSettings settings,
            IConfiguration configuration, CancellationToken ct) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            var validation = await license.ValidateDetailed(ct);
            var decision = validation.Decision;
            var problem = WebServerLicense.ConfigurationProblem(configuration, "installation-pending");
            return Results.Ok(new WebLicenseActivationState(settings.Configured && decision is null, decision is not null,
                settings.Configured && problem is null,
                decision is not null ? "Sunucu lisansı etkin." : validation.UnavailableMessage ?? problem ?? Unlicensed,
                decision?.UserLimit, validation.UnavailableMessage is not null));
        });
        app.MapPost("/api/licensing/activate", async (ActivateWebLicense input, HttpContext context, ErpIdentityService identities,
            WebServerLicense license, WebServerLicenseStore store, ErpDatabaseSettings settings, IConfiguration configuration, CancellationToken ct) =>
        {
            try
            {
                var (user, refusal) = await Admin(input.UserName, input.Password, context, identities, ct);
                return refusal ?? await Activate(input.LicenseId, user!.Id, user.UserName, license, store, settings, configuration, ct);
            }
            catch (Exception ex) when (ex is SqlException or InvalidOperationException)
            {
                WebAppAudit.RecordFailure(ex);
                return Answer(new(false, 503, "Lisans etkinleştirmesi için SistemDB'ye erişilemiyor."));
            }
        }).AddEndpointFilter<WebLoginAttemptFilter>();
        app.MapPost("/api/licensing/center-login", async (ActivateWebLicense input, HttpContext context, WebLicenseSoapClient soap, CancellationToken ct) =>
        {
            var (answer, refusal) = await Center(input, context, soap, ct);
            return refusal ?? Results.Ok(answer);
        }).AddEndpointFilter<WebLoginAttemptFilter>();
        app.MapPost("/api/licensing/center-activate", async (ActivateWebLicense input, HttpContext context, WebLicenseSoapClient soap,
            WebServerLicense license, WebServerLicenseStore store, ErpDatabaseSettings settings, IConfiguration configuration, CancellationToken ct) =>
        {
            var (_, refusal) = await Center(input, context, soap, ct);
            try
            {
                // The activating ERP user is the one signed in, or 0 for the centre account alone.
                return refusal ?? await Activate(input.LicenseId, int.TryParse(context.User.FindFirst("erpUserId")?.Value, out var user) ? user : 0,
                    null, license, store, settings, configuration, ct);
            }
            catch (SqlException ex)
            {
                WebAppAudit.RecordFailure(ex);
                return Answer(new(false, 503, "Lisans etkinleştirmesi için SistemDB'ye erişilemiyor."));
            }
        }).AddEndpointFilter<WebLoginAttemptFilter>();
    }

    static IResult Answer(WebLicenseActivationResult result) => Results.Json(result, statusCode: result.Status);

    static async Task<IResult> Activate(string? id, int user, string? erpUser, WebServerLicense license, WebServerLicenseStore store,
        ErpDatabaseSettings settings, IConfiguration configuration, CancellationToken ct)
    {
        id = id?.Trim() ?? "";
        if (WebServerLicense.ConfigurationProblem(configuration, id) is { } problem) return Answer(new(false, 400, problem));
        if (!settings.Configured) return Answer(new(false, 503, "Lisans etkinleştirmesi için SistemDB bağlantısı gerekir."));
        await store.EnsureSchema(ct);
        var validation = await license.ValidateDetailed(ct, id, erpUser);
        if (validation.Decision is null)
            return Answer(new(false, validation.UnavailableMessage is null ? 403 : 503,
                validation.UnavailableMessage ?? "Lisans merkezi bu lisansı bu sunucu için onaylamadı."));
        await store.SelectLicense(id, user, ct);
        return Answer(new(true, 200, "Sunucu lisansı etkinleştirildi."));
    }

    /// <summary>
    /// The licence centre's sign-in of a centre account, or the refusal: the centre's (401) or
    /// an unreachable centre (503).
    /// </summary>
    static async Task<(JsonObject? Answer, IResult? Refusal)> Center(ActivateWebLicense input, HttpContext context, WebLicenseSoapClient soap,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(input.UserName) || string.IsNullOrEmpty(input.Password)) return (null, Results.BadRequest());
        JsonObject answer;
        try { answer = await soap.CenterLogin(input.UserName, input.Password, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidOperationException
            or InvalidDataException or XmlException or JsonException)
        {
            WebAppAudit.RecordFailure(ex);
            return (null, Answer(new(false, 503, ex is InvalidOperationException ? ex.Message
                : "Lisans merkezine erişilemiyor. İnternet bağlantısını ve lisans servisini kontrol edin.")));
        }
        if (answer["ok"]?.GetValue<bool>() != true)
            return (null, Answer(new(false, 401, (string?)answer["message"] ?? "Lisans merkezi hesabı doğrulanamadı.")));
        context.Items["WebLoginPasswordAccepted"] = true;
        return (answer, null);
    }

    /// <summary>
    /// An ERP admin by name and password, for the routes used before anyone can sign in, or the
    /// refusal. A right password is marked for the sign-in attempt filter and the audit.
    /// </summary>
    internal static async Task<(ErpIdentity? User, IResult? Refusal)> Admin(string? userName, string? password, HttpContext context,
        ErpIdentityService identities, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(password)) return (null, Results.BadRequest());
        var user = await identities.AuthenticateAsync(userName, password, ct);
        if (user is null) return (null, Results.Problem("Kullanıcı adı veya parola hatalı.", statusCode: 401));
        context.Items["WebLoginPasswordAccepted"] = true;
        context.Items["WebLoginUser"] = user.Id;
        context.Items["WebLoginUserName"] = user.DisplayName;
        return user.Admin ? (user, null) : (null, Results.Problem("Bu işlem ERP yöneticisi gerektirir.", statusCode: 403));
    }
}

/// <summary>
/// Which requests need a valid server licence: every request of a signed-in ERP user, and the ERP
/// sign-in itself.
/// </summary>
internal static class WebLicenseRequestPolicy
{
    internal static bool RequiresValidation(string method, string path, bool erpUser) =>
        erpUser || HttpMethods.IsPost(method) && path == "/api/auth/erp-login";
}

/// <summary>
/// The smart licence client; its HttpClient is registered under this name.
/// </summary>
internal static class H77AkilliRuhsat
{
    internal const string ClientName = "H77AkilliRuhsat";
}

/// <summary>
/// The edition the request's licence decision allows: package 2 is Profesyonel.
/// </summary>
internal sealed class ErpWidgetLicense(IHttpContextAccessor accessor) : IErpEditionLicense
{
    public bool Professional() => accessor.HttpContext?.Items["webLicenseDecision"] is ServerLicenseDecision { WebPackage: 2 };
}
