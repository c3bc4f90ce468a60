namespace Allevik.Platform.Server;

/// <summary>
/// The public IP service the browser asks for its own address (setting PublicIpService). Its
/// authority joins the connect-src of the content security policy; without the setting there is
/// none.
/// </summary>
internal sealed class WebPublicIpProof(string? service)
{
    /// <summary>
    /// Only an absolute http or https address counts.
    /// </summary>
    internal Uri? Authority { get; } = Uri.TryCreate(service, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? uri : null;

    /// <summary>
    /// Runs the rest of the pipeline unchanged.
    /// </summary>
    internal static Task Preserve(HttpContext context, RequestDelegate next) => next(context);
}
