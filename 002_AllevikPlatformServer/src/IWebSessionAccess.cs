/*
 * Declares four asynchronous session hooks, each taking the HTTP context, an integer user and a
 * nullable company, so callers may pass no company at all. Only Check returns a boolean. SignedIn
 * and Observe also take a Guid session, and SignedIn additionally receives the ClaimsIdentity.
 */
using System;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace Allevik.Platform.Server;

internal interface IWebSessionAccess {
    Task Admission(HttpContext context , int user , int? company , CancellationToken ct);
    Task SignedIn(HttpContext context , ClaimsIdentity identity , int user , int? company , Guid session , CancellationToken ct);
    Task<bool> Check(HttpContext context , int user , int? company , CancellationToken ct);
    Task Observe(HttpContext context , Guid session , int user , int? company , CancellationToken ct);
}
