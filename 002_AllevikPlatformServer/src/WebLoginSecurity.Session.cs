using System.Security.Claims;

namespace Allevik.Platform.Server;

/// <summary>
/// The sign-in security of ERP users and the session access the licence seats ask about.
/// </summary>
internal sealed partial class WebLoginSecurity : IWebSessionAccess
{
    public Task Admission(HttpContext context, int user, int? company, CancellationToken ct) => Task.CompletedTask;

    public Task SignedIn(HttpContext context, ClaimsIdentity identity, int user, int? company, Guid session, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// The session stays valid while its claims name the same user.
    /// </summary>
    public Task<bool> Check(HttpContext context, int user, int? company, CancellationToken ct) =>
        Task.FromResult(context.User.FindFirstValue("erpUserId") == user.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public Task Observe(HttpContext context, Guid session, int user, int? company, CancellationToken ct) => Task.CompletedTask;
}
