/*
 * Declares an asynchronous password check for a user in an HTTP context. It also declares a
 * synchronous PublicRoute test over an HTTP method string and a PathString.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

internal interface IWebSessionPasswordVerifier {
    Task<bool> Verify(HttpContext context , int user , string password , CancellationToken ct);
    bool PublicRoute(string method , PathString path);
}
