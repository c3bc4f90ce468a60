namespace Allevik.Platform.Server;

/// <summary>
/// The origin the map frame of the tracking screens is served from: this server's own origin, so
/// the policy's frame-src 'self' already admits it.
/// </summary>
internal sealed class WebMapFrameHost
{
    internal string ForRequest(HttpRequest request) => request.Scheme + "://" + request.Host;

    /// <summary>
    /// The map frame comes from this origin, so the finished policy needs no further source.
    /// </summary>
    internal void Apply(HttpContext context) { }
}
