namespace Allevik.Platform.Server;

/// <summary>
/// Routes of the first installation, reachable before any user or licence exists.
/// </summary>
internal static class FirstInstallRoutes
{
    internal static bool Bootstrap(string method, PathString path) =>
        HttpMethods.IsPost(method) && (path == "/api/installation/update" || path == "/api/installation/complete");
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
