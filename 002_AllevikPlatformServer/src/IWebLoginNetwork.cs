/*
 * Declares asynchronous resolution of a WebLoginNetworkInfo from the current HTTP context.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

internal interface IWebLoginNetwork {
    Task<WebLoginNetworkInfo> Resolve(HttpContext context , CancellationToken ct);
}
