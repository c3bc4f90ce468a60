using System.Globalization;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The user seats of the server licence (dbo.WebLicenseSession). An ERP sign-in takes a seat
/// under the licence decision of its request; every later request of that user checks the seat is
/// still held; sign-out and a new sign-in release it. Seats are counted under the application lock
/// the update admission also takes.
/// </summary>
internal sealed class WebLicenseSessions(ErpDatabaseSettings settings, IWebSessionAccess access)
{
    static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(240);

    static Guid Session(HttpContext context) =>
        Guid.TryParse(context.User.FindFirstValue("webLicenseSession"), out var session) ? session : Guid.Empty;

    /// <summary>
    /// Takes a seat and signs the user in with the ERP claims. Without an accepted licence
    /// decision in this request there is no seat.
    /// </summary>
    internal async Task<LicenseSeat> SignIn(HttpContext context, ErpIdentity user, int? company, CancellationToken ct)
    {
        if (context.Items["webLicenseDecision"] is not ServerLicenseDecision decision || !decision.Allowed)
            return Store(context, new LicenseSeat(false, 0, 0));
        await access.Admission(context, user.Id, company, ct);
        var session = Guid.NewGuid();
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        var rows = await SqlRowReader.Read(connection, transaction,
            "DECLARE @lock int;EXEC @lock=sys.sp_getapplock @Resource=N'Web App license seats',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=5000;" +
            "IF @lock<0 THROW 51002,'Web App license seat lock unavailable.',1;" +
            "SELECT COUNT(*) Used FROM dbo.WebLicenseSession WHERE LicenseId=@license AND ExpiresAt>SYSUTCDATETIME()",
            settings.CommandTimeoutSeconds, ct, ("@license", decision.LicenseId));
        int used = Convert.ToInt32(rows[0]["Used"]);
        if (used >= decision.UserLimit)
        {
            await transaction.RollbackAsync(ct);
            return Store(context, new LicenseSeat(false, used, decision.UserLimit));
        }
        await SqlRowReader.Read(connection, transaction,
            "INSERT dbo.WebLicenseSession(SessionId,LicenseId,UserId,CompanyId,CreatedAt,LastSeenAt,ExpiresAt) VALUES(@session,@license,@user,@company,SYSUTCDATETIME(),SYSUTCDATETIME(),DATEADD(minute,@minutes,SYSUTCDATETIME()))",
            settings.CommandTimeoutSeconds, ct, ("@session", session), ("@license", decision.LicenseId), ("@user", user.Id),
            ("@company", company), ("@minutes", (int)Lifetime.TotalMinutes));
        await transaction.CommitAsync(ct);
        var identity = new ClaimsIdentity(new[]
        {
            new Claim(ClaimTypes.NameIdentifier, user.Id.ToString(CultureInfo.InvariantCulture)),
            new Claim(ClaimTypes.Name, user.DisplayName),
            new Claim("erpUserId", user.Id.ToString(CultureInfo.InvariantCulture)),
            new Claim("webLicenseId", decision.LicenseId),
            new Claim("webLicenseSession", session.ToString()),
            new Claim("webLicenseVerifiedUtc", decision.VerifiedUtc.ToString("O", CultureInfo.InvariantCulture))
        }.Concat(context.Items["membershipClaims"] as IEnumerable<Claim> ?? [])
         .Concat(decision.WebPackage is { } package ? [new Claim("webLicensePackage", package.ToString(CultureInfo.InvariantCulture))] : []), "Cookies");
        await access.SignedIn(context, identity, user.Id, company, session, ct);
        await context.SignInAsync("Cookies", new ClaimsPrincipal(identity));
        return Store(context, new LicenseSeat(true, used + 1, decision.UserLimit));
    }

    static LicenseSeat Store(HttpContext context, LicenseSeat seat)
    {
        context.Items["webLicenseSeat"] = seat;
        return seat;
    }

    /// <summary>
    /// True while the user's seat is held: its row is unexpired and belongs to this user. The
    /// seat's last use moves on with the request.
    /// </summary>
    internal async Task<bool> Check(HttpContext context, CancellationToken ct)
    {
        var session = Session(context);
        if (session == Guid.Empty || !int.TryParse(context.User.FindFirstValue("erpUserId"), out int user)) return false;
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "UPDATE dbo.WebLicenseSession SET LastSeenAt=SYSUTCDATETIME() OUTPUT INSERTED.LicenseId,INSERTED.CompanyId WHERE SessionId=@session AND UserId=@user AND ExpiresAt>SYSUTCDATETIME()",
            settings.CommandTimeoutSeconds, ct, ("@session", session), ("@user", user));
        if (rows.Count == 0) return false;
        var used = await SqlRowReader.Read(connection, null, "SELECT COUNT(*) Used FROM dbo.WebLicenseSession WHERE LicenseId=@license AND ExpiresAt>SYSUTCDATETIME()",
            settings.CommandTimeoutSeconds, ct, ("@license", rows[0]["LicenseId"]));
        int? company = rows[0]["CompanyId"] is { } id ? Convert.ToInt32(id) : null;
        if (!await access.Check(context, user, company, ct)) return false;
        int limit = (context.Items["webLicenseDecision"] as ServerLicenseDecision)?.UserLimit ?? 0;
        Store(context, new LicenseSeat(true, Convert.ToInt32(used[0]["Used"]), limit));
        await access.Observe(context, session, user, company, ct);
        return true;
    }

    /// <summary>
    /// Frees the seat of the signed-in user, if any.
    /// </summary>
    internal async Task Release(HttpContext context, CancellationToken ct)
    {
        var session = Session(context);
        if (session == Guid.Empty) return;
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await SqlRowReader.Read(connection, null, "UPDATE dbo.WebLicenseSession SET ExpiresAt=SYSUTCDATETIME() WHERE SessionId=@session AND ExpiresAt>SYSUTCDATETIME()",
            settings.CommandTimeoutSeconds, ct, ("@session", session));
    }

    /// <summary>
    /// The answer to a request whose seat is gone: 401, signed out, so the client signs in again.
    /// </summary>
    internal static async Task Reject(HttpContext context)
    {
        await context.SignOutAsync("Cookies");
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        await context.Response.WriteAsJsonAsync(new { error = "license_session_ended", message = "Lisans oturumunuz sona erdi. Yeniden giriş yapın." });
    }
}
