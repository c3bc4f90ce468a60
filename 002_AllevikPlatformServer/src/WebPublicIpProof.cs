using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Caching.Memory;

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

    /// <summary>
    /// The address a proof names: the public IP service's answer, bare ("203.0.113.7") or JSON
    /// ({"ip":"203.0.113.7"}). Null when it names none, or another than the address reported with it.
    /// </summary>
    internal static string? Address(WebPublicIpSubmission input)
    {
        string? ip;
        try { ip = input.Proof?.TrimStart().StartsWith('{') == true ? (string?)JsonNode.Parse(input.Proof)?["ip"] : input.Proof?.Trim(); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return null; }
        return ip is not null && (input.ReportedIp is null || input.ReportedIp.Trim() == ip) ? ip : null;
    }

    /// <summary>
    /// The signed-in user's public address for this session (WebReportedPublicIp), kept five
    /// minutes: 204 when taken, 400 when the proof or address is refused.
    /// </summary>
    internal static IResult Submit(WebPublicIpSubmission input, HttpContext context, IMemoryCache cache) =>
        Address(input) is { } ip && WebReportedPublicIp.Accept(context, ip, cache) ? Results.NoContent()
            : Results.Problem("Bildirilen genel IP adresi kabul edilmedi.", statusCode: 400);

    /// <summary>
    /// GET: where this sign-in comes from and the service that tells the browser its public address.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/auth/network", async (HttpContext context, IWebLoginNetwork network, WebPublicIpProof proof, CancellationToken ct) =>
            Results.Ok(new { network = await network.Resolve(context, ct), service = proof.Authority }));
        app.MapPost("/api/auth/network", Submit);
    }
}
