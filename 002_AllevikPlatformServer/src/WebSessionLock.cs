/*
 * Tracks activity for web license sessions and turns it into an idle screen lock. State reads the
 * session claims, asks the session store for activity, and treats the session as locked when the
 * store says so or when idle time reaches the lock limit. Map exposes endpoints that record
 * activity, mark client operations, lock the session, and unlock it with the user's password; each
 * successful call renews the auth cookie. Enforce runs as middleware: it answers 423 for locked
 * sessions outside an allowlist, and it counts in-flight API requests of operating sessions so
 * that activity is touched when each one finishes. The two static dictionaries are process-wide
 * state shared by all of these.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

namespace Allevik.Platform.Server;

internal static class WebSessionLock
{
    /// <summary>
    /// Operation leases keyed by session and client id, each holding a UTC expiry. An entry counts
    /// only while that expiry is in the future, and expired entries are pruned only when /operation
    /// is posted.
    /// </summary>
    private static readonly ConcurrentDictionary<(Guid session, string client), DateTime> Operations = new();
    /// <summary>
    /// In-flight count of non-auth API requests per session. Enforce adds and removes requests here
    /// only while the session is operating.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, int> Requests = new();
    /// <summary>
    /// A session is operating while it has a counted request in flight or any unexpired lease from
    /// any client. The lease check scans the whole dictionary.
    /// </summary>
    private static bool Operating(Guid session) => Requests.TryGetValue(session, out var count) && count > 0
                                                   || Operations.Any(pair => pair.Key.session == session && pair.Value > DateTime.UtcNow);
    internal static async Task<WebSessionState?> State(HttpContext context, WebLicenseSessionStore store,
        bool touch, bool unlock, CancellationToken ct)
    {
        // Returns null unless all three claims are present and parse. Callers turn null into 401.
        if (!Guid.TryParse(context.User.FindFirstValue("webLicenseSession"), out var session)
            || !int.TryParse(context.User.FindFirstValue("erpUserId"), out var userId)
            || string.IsNullOrEmpty(context.User.FindFirstValue("webLicenseId"))) return null;
        // Activity is touched when the caller asks for it or when the session is operating, so a
        // live operation keeps the session from idling. The operating flag is also passed on to
        // the store.
        var state = await store.ActivityState(context.User.FindFirstValue("webLicenseId")!, session, userId,
            touch || Operating(session), unlock, ct, Operating(session));
        if (state is null) return null;
        // Idle time is clamped at zero, so a LastSeenAt later than this server's clock never gives
        // a negative value.
        var idle = Math.Max(0, (DateTime.UtcNow - state.LastSeenAt).TotalSeconds);
        // Example: with LockMinutes 15 the limit is 900 seconds. Idle 899.9 stays unlocked, and
        // idle 900 locks even if the store flag is false.
        var locked = state.Locked || idle >= state.LockMinutes * 60;
        return new WebSessionState(locked, idle, session.ToString("N"), state.LockMinutes);
    }
    internal static async Task Renew(HttpContext context)
    {
        var authenticated = await context.AuthenticateAsync(CookieAuthenticationDefaults.AuthenticationScheme);
        // Existing authentication properties are reused when present, so the re-sign-in keeps
        // them.
        var properties = authenticated.Properties ?? new AuthenticationProperties();
        properties.IssuedUtc = DateTimeOffset.UtcNow;
        // The cookie is reissued with a fixed 240-minute lifetime from now. With AllowRefresh
        // false the handler does not slide it, so only calls to Renew extend it.
        properties.ExpiresUtc = properties.IssuedUtc.Value.AddMinutes(240);
        properties.AllowRefresh = false;
        await context.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, context.User, properties);
    }
    internal static void Map(WebApplication app)
    {
        // Any SQL failure inside these endpoints becomes a 503 problem response.
        var api = app.MapGroup("/api/auth").AddEndpointFilter(async (context, next) =>
        {
            try { return await next(context); }
            catch (Microsoft.Data.SqlClient.SqlException)
            {
                return Results.Problem(title: "Oturum doğrulanamıyor. Lütfen tekrar deneyin.", statusCode: 503);
            }
        });
        api.MapPost("/operation", async (WebSessionOperation input, HttpContext context,
            WebLicenseSessionStore store, CancellationToken ct) =>
        {
            // The client id must be non-blank and at most 100 characters, because it becomes part
            // of a lease key.
            if (string.IsNullOrWhiteSpace(input.ClientId) || input.ClientId.Length > 100) return Results.BadRequest();
            var state = await State(context, store, true, false, ct);
            if (state is null) return Results.Unauthorized();
            if (state.Locked) return Results.Json(state, statusCode: StatusCodes.Status423Locked);
            var session = Guid.Parse(context.User.FindFirstValue("webLicenseSession")!);
            // Expired leases of every session are pruned before the caller's lease is set or
            // cleared.
            foreach (var pair in Operations.Where(pair => pair.Value <= DateTime.UtcNow))
                Operations.TryRemove(pair.Key, out _);
            // A lease lasts 90 seconds, so a client must post active again within that window to
            // keep the session operating. Posting inactive ends the lease at once.
            if (input.Active) Operations[(session, input.ClientId)] = DateTime.UtcNow.AddSeconds(90);
            else Operations.TryRemove((session, input.ClientId), out _);
            await Renew(context);
            return Results.Ok(state);
        });
        api.MapGet("/activity", async (HttpContext context, WebLicenseSessionStore store, CancellationToken ct) =>
            await State(context, store, false, false, ct) is { } state ? Results.Ok(state) : Results.Unauthorized());
        api.MapPost("/activity", async (HttpContext context, WebLicenseSessionStore store, CancellationToken ct) =>
        {
            var state = await State(context, store, true, false, ct);
            if (state is null) return Results.Unauthorized();
            if (state.Locked) return Results.Json(state, statusCode: StatusCodes.Status423Locked);
            await Renew(context);
            return Results.Ok(state);
        });
        api.MapPost("/lock", async (HttpContext context, WebLicenseSessionStore store, CancellationToken ct) =>
        {
            if (!Guid.TryParse(context.User.FindFirstValue("webLicenseSession"), out var session)
                || !int.TryParse(context.User.FindFirstValue("erpUserId"), out var userId)
                || string.IsNullOrEmpty(context.User.FindFirstValue("webLicenseId"))) return Results.Unauthorized();
            // İstemci kapanırken bu isteği göndermese bile oturum en geç zaman aşımında kilitlenir.
            if (!await store.Lock(context.User.FindFirstValue("webLicenseId")!, session, userId, ct))
                return Results.Unauthorized();
            // State is read back without touching, so the response reflects the new lock.
            return Results.Ok(await State(context, store, false, false, ct));
        });
        // Password attempts pass through the login attempt filter and the login rate limit policy.
        api.MapPost("/unlock", async (WebSessionPassword input, HttpContext context, ErpIdentityService identities,
            WebLicenseSessionStore store, CancellationToken ct) =>
        {
            if (!int.TryParse(context.User.FindFirstValue("erpUserId"), out var userId)) return Results.Unauthorized();
            if (string.IsNullOrEmpty(input.Password) || input.Password.Length > 256)
                return Results.BadRequest(new { error = "Kullanıcı şifrenizi girin." });
            // A registered verifier replaces the default check. Otherwise the ERP account is
            // looked up by id and authenticated by its user name, and it is accepted only if the
            // authenticated id equals the claim's id.
            var verifier = context.RequestServices.GetService<IWebSessionPasswordVerifier>();
            var authenticated = verifier is not null ? await verifier.Verify(context, userId, input.Password, ct)
                : await identities.FindAsync(userId, ct) is { } account && await identities.AuthenticateAsync(account.UserName, input.Password, ct) is { } identity && identity.Id == userId;
            if (!authenticated) return Results.Json(new { error = "Şifre hatalı. Kilit açılamadı." },
                statusCode: StatusCodes.Status403Forbidden);
            // Only after the password passes is state read with both unlock and touch set, which
            // sends the unlock request to the store.
            var state = await State(context, store, true, true, ct);
            if (state is null) return Results.Unauthorized();
            await Renew(context);
            return Results.Ok(state);
        }).AddEndpointFilter<WebLoginAttemptFilter>().RequireRateLimiting("login");
    }
    /// <summary>
    /// Lists the routes a locked session may still reach. Because &amp;&amp; binds tighter than ||,
    /// each method test applies only to the path next to it, so activity, lock, unlock, logout and
    /// session match any method.
    /// </summary>
    internal static bool AllowedWhileLocked(string method, PathString path)
        => HttpMethods.IsGet(method) && path == "/api/auth/update-notice"
           || HttpMethods.IsPost(method) && path == "/api/auth/update-expire"
           || path == "/api/auth/activity" || FirstInstallRoutes.Bootstrap(method, path) || path == "/api/auth/lock" || path == "/api/auth/unlock"
           || path == "/api/auth/logout" || path == "/api/auth/session"
           || HttpMethods.IsPost(method) && (path == "/api/auth/login" || path == "/api/auth/erp-login")
           || HttpMethods.IsGet(method) && path == "/api/licensing/status"
           || (HttpMethods.IsGet(method) || HttpMethods.IsPost(method)) && path == "/api/auth/network";
    internal static async Task Enforce(HttpContext context, RequestDelegate next)
    {
        // The lock gate applies only to ERP-authenticated API calls that are neither allowlisted
        // nor reported as public by a registered verifier.
        if (context.User.HasClaim(c => c.Type == "erpUserId") && context.Request.Path.StartsWithSegments("/api")
            && !AllowedWhileLocked(context.Request.Method, context.Request.Path)
            && context.RequestServices.GetService<IWebSessionPasswordVerifier>()?.PublicRoute(context.Request.Method,
                context.Request.Path) != true)
        {
            WebSessionState? state;
            try
            {
                // State is read without touching here, so ordinary API traffic does not refresh
                // activity at this step.
                state = await State(context, context.RequestServices.GetRequiredService<WebLicenseSessionStore>(), false,
                    false, context.RequestAborted);
            }
            catch (Microsoft.Data.SqlClient.SqlException)
            {
                context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
                await context.Response.WriteAsJsonAsync(new { error = "Oturum doğrulanamıyor. Lütfen tekrar deneyin." });
                return;
            }
            if (state is null) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
            if (state.Locked)
            {
                context.Response.StatusCode = StatusCodes.Status423Locked;
                await context.Response.WriteAsJsonAsync(new
                {
                    error = "session_locked",
                    message = "Ekran kilitli. Devam etmek için kullanıcı şifrenizi girin."
                });
                return;
            }
        }
        if (!Guid.TryParse(context.User.FindFirstValue("webLicenseSession"), out var activeSession)) { await next(context); return; }
        if (context.Request.Path.StartsWithSegments("/api/auth")) { await next(context); return; }
        // Requests are counted only when the session claim parses, the path is under /api but not
        // /api/auth, and the session is already operating. A request that starts before any lease
        // exists is not counted.
        if (!context.Request.Path.StartsWithSegments("/api") || !Operating(activeSession)) { await next(context); return; }
        Requests.AddOrUpdate(activeSession, 1, (_, count) => count + 1);
        try { await next(context); }
        finally
        {
            // Activity is touched after the request completes. No cancellation token is passed, so
            // a client that aborted still has its activity recorded, and SQL errors are ignored
            // because the request itself has finished.
            try { await State(context, context.RequestServices.GetRequiredService<WebLicenseSessionStore>(), true, false, CancellationToken.None); }
            catch (Microsoft.Data.SqlClient.SqlException) { /* izlenimin tamamlanmasını atlar, oturumu düşürmez */ }
            finally
            {
                // The count is decremented but never goes below zero. At zero the entry is removed
                // only if it still holds 0, so an increment from a parallel request in between is
                // not lost.
                if (Requests.AddOrUpdate(activeSession, 0, (_, count) => Math.Max(0, count - 1)) == 0)
                    ((ICollection<KeyValuePair<Guid, int>>)Requests).Remove(new KeyValuePair<Guid, int>(activeSession, 0));
            }
        }
    }
}
