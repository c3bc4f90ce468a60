/*
 * Declares an asynchronous lookup that builds a set of integers from the request's HttpContext.
 * Because the result is a HashSet, it cannot contain duplicates.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

internal interface IMembershipCompanyAccess {
    Task<HashSet<int>> Allowed(HttpContext context , CancellationToken ct);
}
