using System.Security.Claims;

namespace Allevik.Platform.Server;

/// <summary>
/// The sign-in security of ERP users and the session access the licence seats ask about.
/// </summary>
internal sealed class WebLoginSecurity : IWebSessionAccess
{
    /// <summary>
    /// The extra step a sign-in must take before a seat is given, or null when the password is
    /// enough. No login-code rule is configured here, so the password is enough.
    /// </summary>
    internal Task<object?> Begin(HttpContext context, ErpIdentity user, int company, string language, CancellationToken ct) =>
        Task.FromResult<object?>(null);

    public Task Admission(HttpContext context, int user, int? company, CancellationToken ct) => Task.CompletedTask;

    public Task SignedIn(HttpContext context, ClaimsIdentity identity, int user, int? company, Guid session, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// The session stays valid while its claims name the same user.
    /// </summary>
    public Task<bool> Check(HttpContext context, int user, int? company, CancellationToken ct) =>
        Task.FromResult(context.User.FindFirstValue("erpUserId") == user.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public Task Observe(HttpContext context, Guid session, int user, int? company, CancellationToken ct) => Task.CompletedTask;
}
