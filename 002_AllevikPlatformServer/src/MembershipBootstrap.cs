/*
 * Sets up cloud membership for the server. Configure loads membership.local.json from the content
 * root and, only when that configuration is active, registers the membership services and two
 * extra cookie schemes, one for admin and one for company setup. Use adds middleware that blocks
 * older login paths, re-checks membership access on API calls and attaches a package program scope
 * to a diagnostic activity. Map exposes the membership endpoints in one route group with shared
 * error translation, plus a nested admin group guarded by a cookie and a stamp derived from the
 * configured admin password hash. The configuration that Configure returns is what Use, Pages and
 * Map receive, and each of them returns early when it is inactive.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Text;
using System.Net.Mail;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

// Bulut üyelik girişi, kayıt, hesap durumu ve isteğe bağlı lisans yönetimi.
internal static class MembershipBootstrap
{
    /// <summary>
    /// Cookie scheme for the membership administrator, kept apart from the default cookie scheme
    /// that ordinary users sign in with.
    /// </summary>
    internal const string AdminScheme = "MembershipAdmin";
    /// <summary>
    /// Every membership endpoint lives under this prefix. Use skips its access re-check for it, and
    /// LoginRoute and PublicRoute build full paths from it.
    /// </summary>
    internal const string Prefix = "/api/auth/membership";

    /// <summary>
    /// The configuration is returned even when inactive. In test mode, every cookie gets a
    /// MembershipTest suffix so its name differs from a normal instance's cookies.
    /// </summary>
    internal static MembershipConfiguration Configure(WebApplicationBuilder builder, bool membershipTestMode = false)
    {
        var config = MembershipConfiguration.Load(
            Path.Combine(builder.Environment.ContentRootPath, "membership.local.json"),
            membershipTestMode);
        if (membershipTestMode)
        {
            // PostConfigure runs after all Configure delegates, so the admin rename here overrides
            // the name set later in this method when the admin scheme is added.
            builder.Services.PostConfigure<CookieAuthenticationOptions>(CookieAuthenticationDefaults.AuthenticationScheme,
                options => options.Cookie.Name = "Allevik.Platform.Auth.MembershipTest");
            builder.Services.PostConfigure<Microsoft.AspNetCore.Builder.SessionOptions>(
                options => options.Cookie.Name = "Allevik.Platform.Company.MembershipTest");
            builder.Services.PostConfigure<CookieAuthenticationOptions>(AdminScheme,
                options => options.Cookie.Name = "Allevik.Membership.Admin.MembershipTest");
        }
        // When inactive, only the test-mode cookie renames above have been registered, and no
        // membership services or schemes are added.
        if (!config.Active) return config;
        builder.Services.AddSingleton(config);
        builder.Services.AddScoped<MembershipStore>();
        builder.Services.AddScoped<MembershipUsers>();
        builder.Services.AddScoped<MembershipService>();
        builder.Services.AddScoped<MembershipAccess>();
        // The interface resolves the concrete scoped service, so within one request the interface
        // and the class are the same instance. The same pattern applies below for the login
        // messages and the code transport.
        builder.Services.AddScoped<IMembershipCompanyAccess>(s => s.GetRequiredService<MembershipAccess>());
        builder.Services.AddScoped<WebLoginCodeTransport>();
        builder.Services.AddScoped<MembershipSharedMessages>();
        builder.Services.AddAuthentication().AddCookie(
            AdminScheme,
            options =>
            {
                options.Cookie.Name = "Allevik.Membership.Admin";
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = SameSiteMode.Strict;
                // The admin cookie has a fixed 30-minute lifetime, and because sliding expiration
                // is off, activity does not extend it.
                options.ExpireTimeSpan = TimeSpan.FromMinutes(30);
                options.SlidingExpiration = false;
                // Unauthenticated admin calls get a bare 401 instead of a redirect to a login
                // page.
                options.Events.OnRedirectToLogin = c =>
                {
                    c.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return Task.CompletedTask;
                };
            });
        builder.Services.AddScoped<ISharedLoginMessages>(s => s.GetRequiredService<MembershipSharedMessages>());
        builder.Services.AddScoped<IMembershipLoginCodeTransport>(s => s.GetRequiredService<WebLoginCodeTransport>());
        builder.Services.AddSingleton<MembershipPackagePrograms>();
        builder.Services.AddScoped<IWebSessionPasswordVerifier, MembershipSessionPassword>();
        builder.Services.AddScoped<IMembershipPasswordChange, MembershipPasswordChange>();
        builder.Services.AddSingleton<FirstInstallCatalog>();
        builder.Services.AddSingleton<CompanyDefinitionCatalog>();
        builder.Services.AddScoped<CompanyDefaultsProvisioner>();
        builder.Services.AddScoped<MembershipCompanySetup>();
        builder.Services.AddScoped<IMembershipIdentityScope, MembershipIdentityScope>();
        builder.Services.AddAuthentication().AddCookie(
            MembershipCompanySetup.Scheme,
            options =>
            {
                options.Cookie.Name = "Allevik.Membership.CompanySetup";
                options.Cookie.HttpOnly = true;
                options.Cookie.SameSite = SameSiteMode.Strict;
                options.ExpireTimeSpan = TimeSpan.FromMinutes(30);
                options.SlidingExpiration = false;
            });
        // This scheme is added after the earlier test-mode block, so its rename is registered
        // here.
        if (membershipTestMode)
            builder.Services.PostConfigure<CookieAuthenticationOptions>(MembershipCompanySetup.Scheme,
                options => options.Cookie.Name = "Allevik.Membership.CompanySetup.MembershipTest");
        return config;
    }

    internal static void Pages(WebApplication app, MembershipConfiguration config)
    {
        if (!config.Active) return;
    }

    internal static void Use(WebApplication app, MembershipConfiguration config)
    {
        if (!config.Active) return;
        app.Use(async (context, next) =>
        {
            // Trailing slashes are trimmed and the path is lowercased, so "/API/Auth/Login/"
            // matches "/api/auth/login". These four paths are answered with 409 while membership
            // is active.
            var legacyPath = context.Request.Path.Value?.TrimEnd('/').ToLowerInvariant();
            if (legacyPath is "/api/auth/erp-login" or "/api/auth/verify-code" or "/api/auth/send-sms-code" or "/api/auth/login")
            {
                context.Response.StatusCode = 409;
                await context.Response.WriteAsJsonAsync(new { error = "membership_login_required", message = "Üyelik hesabıyla giriş yapın." });
                return;
            }
            // Signing out of the company setup scheme does not end the request; the pipeline
            // continues so the regular logout handler still runs.
            if (context.Request.Path == "/api/auth/logout")
                await context.SignOutAsync(MembershipCompanySetup.Scheme);
            // The check covers only API paths outside the membership prefix, for users with an
            // erpUserId claim. MembershipAccess.Check runs last, so it is reached only after the
            // cheaper tests pass. When it fails, the cookie and the session are cleared and the
            // request gets a 401.
            if (context.Request.Path.StartsWithSegments("/api") && !context.Request.Path.StartsWithSegments(Prefix) &&
                context.User.HasClaim(c => c.Type == "erpUserId") &&
                !await context.RequestServices.GetRequiredService<MembershipAccess>().Check(context, context.RequestAborted))
            {
                await context.SignOutAsync();
                context.Session.Clear();
                context.Response.StatusCode = 401;
                await context.Response.WriteAsJsonAsync(new { error = "membership_login_required", message = "Üyelik hesabıyla yeniden giriş yapın." });
                return;
            }
            // Signed-in membership users get 403 on any path that
            // MembershipBoundaryPolicy.CentralOnly reports as central-only.
            if (context.User.HasClaim(c => c.Type == "membershipAccount") && MembershipBoundaryPolicy.CentralOnly(context.Request.Path))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                await context.Response.WriteAsJsonAsync(new
                {
                    error = "Bu işlem merkezi yönetim kapsamındadır. Üyelik kullanıcıları için Alt Kullanıcılar ekranını kullanın."
                });
                return;
            }
            // A missing or non-numeric claim leaves membershipUserId at 0, and no activity is then
            // created.
            _ = int.TryParse(context.User.FindFirstValue("membershipAccount"), out var membershipUserId);
            // The activity starts only when the user has an erpUserId claim and a positive
            // membership id. The using statement stops it once the rest of the pipeline returns,
            // so it spans the downstream request handling.
            using var membershipActivity = context.User.HasClaim(c => c.Type == "erpUserId") && membershipUserId > 0
                ? new System.Diagnostics.Activity("Web App membership authorization").Start() : null;
            // The scope is attached only when webLicensePackage parses as an integer. It carries
            // the membership user id and the programs that MembershipPackagePrograms lists for
            // that package.
            if (membershipActivity is not null && int.TryParse(context.User.FindFirstValue("webLicensePackage"), out var package))
                membershipActivity.SetCustomProperty("Allevik.WebApp.MembershipAuthorization",
                    new ErpProgramAuthorization.MembershipScope(membershipUserId,
                        context.RequestServices.GetRequiredService<MembershipPackagePrograms>().Programs(package)));
            await next();
        });
    }

    /// <summary>
    /// Returns true only for POST to login or verify. For example, POST /api/auth/membership/verify
    /// gives true, while GET on the same path gives false.
    /// </summary>
    internal static bool LoginRoute(string method, string path) =>
        HttpMethods.IsPost(method) && (path == Prefix + "/login" || path == Prefix + "/verify");

    /// <summary>
    /// Any method under admin counts, because the admin group checks its own cookie in Map. The
    /// mode path counts for any method, while register, login and verify count only for POST.
    /// </summary>
    internal static bool PublicRoute(string method, PathString path) =>
        path.StartsWithSegments(Prefix + "/admin") ||
        path == Prefix + "/mode" ||
        (HttpMethods.IsPost(method) && (path == Prefix + "/register" || path == Prefix + "/login" || path == Prefix + "/verify"));

    // Hataları JSON ve sabit mesaj olarak dönderir; teknik ayrıntı, provider yanıtı veya SQL bilgisini istemciye vermez.
    internal static void Map(WebApplication app, MembershipConfiguration config)
    {
        // The Pages method above also returns at once when inactive.
        if (!config.Active) return;
        var api = app.MapGroup(Prefix);
        // The no-store header is set before the endpoint runs, so error responses carry it too.
        // Catch order matters: SQL errors 208 and 207, invalid object and invalid column name, are
        // caught before the general SqlException and map to a "run the database update" 503.
        // Exceptions not listed here propagate.
        api.AddEndpointFilter(async (invocation, next) =>
        {
            invocation.HttpContext.Response.Headers.CacheControl = "no-store";
            try { return await next(invocation); }
            catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
            catch (ErpAccessDeniedException) { return Results.StatusCode(StatusCodes.Status403Forbidden); }
            catch (SqlException e) when (e.Number is 208 or 207) { return Results.Problem(title: "Veritabanı güncelleme çalıştırınız.", statusCode: 503); }
            catch (SqlException) { return Results.Problem(title: "Üyelik veritabanı işlemi tamamlanamadı.", statusCode: 503); }
            catch (Exception e) when (e is SmtpException or HttpRequestException or TaskCanceledException or JsonException)
            {
                // Mail, HTTP, timeout and JSON failures are all reported as a failure to send the
                // verification code, with only a fixed message.
                return Results.Problem(title: "Doğrulama kodu gönderilemedi. Ortak ERP Email ve SMS servisi ayarlarını kontrol edin.", statusCode: 503);
            }
            catch (ArgumentException) { return Results.Problem(title: "Girilen bilgileri kontrol edin.", statusCode: 400); }
        });
        api.MapGet("/mode", () => new { membershipOnly = true });
        // Register, login and verify share the "login" rate limiting policy with admin login.
        api.MapPost("/register", (MembershipRegistration input, HttpContext c, MembershipService s, CancellationToken ct) =>
            s.Register(c, input, ct)).RequireRateLimiting("login");
        api.MapPost("/login", (MembershipLogin input, HttpContext c, MembershipService s, CancellationToken ct) =>
            s.Login(c, input, ct)).RequireRateLimiting("login");
        api.MapPost("/verify", (MembershipCode input, HttpContext c, MembershipService s, CancellationToken ct) =>
            s.Verify(c, input, ct)).RequireRateLimiting("login");
        api.MapGet("/me", async (HttpContext c, MembershipService s, CancellationToken ct) =>
        {
            // Current resolves the signed-in membership account. Only the listed fields are
            // returned to the client.
            var a = await s.Current(c, ct);
            return new { a.Id, a.CompanyId, a.Email, a.Name, owner = a.Owner, a.Package, a.StartsOn, a.EndsOn };
        });
        api.MapGet("/company-setup", (HttpContext c, MembershipCompanySetup s, CancellationToken ct) => s.Status(c, ct));
        api.MapPost("/company-setup", (MembershipCompanyInput input, HttpContext c, MembershipCompanySetup s, CancellationToken ct)
            => s.Create(c, input, ct));
        // Listing and saving users both work on the account that Current resolves for the caller.
        api.MapGet("/users", async (HttpContext c, MembershipService s, MembershipUsers users, CancellationToken ct)
            => await users.List(await s.Current(c, ct), ct));
        api.MapPost("/users", async (MembershipUserEdit input, HttpContext c, MembershipService s, MembershipUsers users,
            CancellationToken ct) => new { id = await users.Save(await s.Current(c, ct), input, ct) });
        api.MapPost("/admin/login", async (MembershipAdminLogin input, HttpContext c) =>
        {
            // The password is checked against the configured hash. The stamp is the hex SHA-256 of
            // that hash, so changing the hash in configuration changes the stamp and makes earlier
            // admin cookies fail the admin filter.
            if (!MembershipPassword.Verify(input.Password, config.AdminPasswordHash)) return Results.Unauthorized();
            var securityStamp = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(config.AdminPasswordHash)));
            // The 30-minute expiry with refresh off matches the scheme's fixed lifetime.
            await c.SignInAsync(MembershipBootstrap.AdminScheme, new ClaimsPrincipal(new ClaimsIdentity([
                new Claim(ClaimTypes.Name, "Üyelik Yöneticisi"), new Claim("adminConfig", securityStamp)], MembershipBootstrap.AdminScheme)),
                new AuthenticationProperties { ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(30), AllowRefresh = false });
            return Results.NoContent();
        }).RequireRateLimiting("login");
        api.MapPost("/admin/logout", async (HttpContext c) =>
        {
            await c.SignOutAsync(MembershipBootstrap.AdminScheme);
            return Results.NoContent();
        });
        var admin = api.MapGroup("/admin");
        admin.AddEndpointFilter(async (invocation, next) =>
        {
            // The stamp is recomputed on every admin request. A failed authentication or a stamp
            // mismatch returns 401 before the endpoint runs.
            var result = await invocation.HttpContext.AuthenticateAsync(MembershipBootstrap.AdminScheme);
            var securityStamp = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(config.AdminPasswordHash)));
            if (!result.Succeeded || result.Principal?.FindFirstValue("adminConfig") != securityStamp) return Results.Unauthorized();
            return await next(invocation);
        });
        // Database setup, company edits and message settings are reachable only through the admin
        // filter above.
        admin.MapPost("/setup", async (MembershipStore s, CancellationToken ct) =>
        {
            await s.Setup(ct);
            return Results.NoContent();
        });
        admin.MapGet("/companies", (MembershipStore s, CancellationToken ct) => s.AdminList(ct));
        admin.MapPost("/companies", async (MembershipCompanyEdit input, MembershipStore s, CancellationToken ct) =>
        {
            await s.SaveCompany(input, ct);
            return Results.NoContent();
        });
        // Shared email and SMS message settings are read and saved through
        // MembershipSharedMessages, the same service registered as ISharedLoginMessages.
        admin.MapGet("/message-settings", (MembershipSharedMessages s, CancellationToken ct) => s.Read(ct));
        admin.MapPost("/message-settings", async (MembershipMessageSettings input, MembershipSharedMessages s, CancellationToken ct) =>
        {
            await s.Save(input, ct);
            return Results.NoContent();
        });
    }
}
