namespace Allevik.Platform.Server;

/// <summary>
/// Asks the update source for runtime updates through the client configured for this type
/// (5 s, 128 bytes, no redirects, no proxy). It is one instance for the process.
/// </summary>
internal sealed class WebRuntimeUpdates(IHttpClientFactory clients)
{
    readonly IHttpClientFactory clients = clients;
}

/// <summary>
/// Asks the ValsaFen gateway for approval through its typed client (5 s, 8192 bytes, no redirects,
/// no proxy).
/// </summary>
internal sealed class WebValsaFenGatewayApproval(HttpClient http)
{
    readonly HttpClient http = http;
}
