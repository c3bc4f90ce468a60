/*
 * Serves a GET endpoint that lists the live web license sessions of the caller's license, for ERP
 * administrators only. The handler in Map checks authentication, then admin rights through
 * CanRead, then the license seat and claims that the request pipeline has set. Read then queries
 * the system database for unexpired sessions, with their user names and the newest sign-in network
 * audit row for each session. When that row has no client public IP, a reported address from the
 * memory cache is used instead and marked as unverified.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Routing;

namespace Allevik.Platform.Server;

internal sealed record WebActiveSession(
    int UserId,
    string UserName,
    string DisplayName,
    int? CompanyId,
    DateTime StartedAt,
    DateTime LastActivityAt,
    DateTime ExpiresAt,
    bool Locked,
    bool Current,
    string? ClientIp = null,
    string? ClientPublicIp = null,
    string? ServerPublicIp = null,
    bool? Inside = null,
    bool ClientPublicIpVerified = true);

internal static class WebActiveSessions
{
    /// <summary>
    /// True only when the user is authenticated, the erpUserId claim parses as an int, and the
    /// identity lookup finds that user with Admin set; a missing identity yields false.
    /// </summary>
    internal static async Task<bool> CanRead(HttpContext context, ErpIdentityService identities, CancellationToken ct)
        => context.User.Identity?.IsAuthenticated == true
        && int.TryParse(context.User.FindFirstValue("erpUserId"), out int userId)
        && (await identities.FindAsync(userId, ct))?.Admin == true;

    internal static async Task<IReadOnlyList<WebActiveSession>> Read(
        ErpDatabaseSettings settings,
        string license,
        Guid current,
        CancellationToken ct,
        IMemoryCache? cache = null)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandTimeout = settings.CommandTimeoutSeconds;
        // A session counts as locked if LockedAt is set or it has been idle at least @lock
        // minutes; OUTER APPLY takes the newest signed_in or network_changed audit row for the
        // same session and user, leaving the network columns null when none exists.
        command.CommandText = @"DECLARE @now datetime2=SYSUTCDATETIME();
SELECT s.UserId,COALESCE(u.KullaniciAdi,N''),COALESCE(u.AdiSoyadi,N''),s.CompanyId,
       s.CreatedAt,s.LastSeenAt,s.ExpiresAt,
       CONVERT(bit,CASE WHEN s.LockedAt IS NOT NULL OR s.LastSeenAt<=DATEADD(minute,-@lock,@now) THEN 1 ELSE 0 END),
       CONVERT(bit,CASE WHEN s.SessionId=@current THEN 1 ELSE 0 END),n.ClientIp,n.ClientPublicIp,n.ServerPublicIp,n.Inside,s.SessionId
FROM dbo.WebLicenseSession s LEFT JOIN dbo.Kullanicilar u ON u.ID=s.UserId
OUTER APPLY(SELECT TOP(1) ClientIp,ClientPublicIp,ServerPublicIp,Inside FROM dbo.WebLoginNetworkAudit a WHERE a.SessionId=s.SessionId AND a.UserId=s.UserId AND a.Outcome IN(N'signed_in',N'network_changed') ORDER BY a.Id DESC) n
WHERE s.LicenseId=@license AND s.ExpiresAt>@now
ORDER BY s.LastSeenAt DESC,s.CreatedAt DESC,s.UserId;";
        command.Parameters.AddWithValue("@license", license);
        command.Parameters.AddWithValue("@current", current);
        // Idle threshold in minutes: with now at 12:00, a LastSeenAt of 11:55 or earlier marks the
        // session locked.
        command.Parameters.AddWithValue("@lock", 5);
        var result = new List<WebActiveSession>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            string? liveIp=reader.IsDBNull(10)?null:reader.GetString(10);
            // The cached address is looked up by license, session id (column 13) and user id.
            string? liveClientPublicIp=WebReportedPublicIp.Read(cache,license,reader.GetGuid(13),reader.GetInt32(0));
            // ClientPublicIp prefers the audited address and falls back to the cached one;
            // ClientPublicIpVerified is true only when the audited address was present.
            result.Add(new WebActiveSession(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.IsDBNull(3) ? null : reader.GetInt32(3),
                Utc(4),
                Utc(5),
                Utc(6),
                reader.GetBoolean(7),
                reader.GetBoolean(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                liveIp??liveClientPublicIp,
                reader.IsDBNull(11)?null:reader.GetString(11),
                reader.IsDBNull(12)?null:reader.GetBoolean(12),
                liveIp!=null));
        }
        return result;

        // The query compares these columns with SYSUTCDATETIME, so they are tagged as UTC rather
        // than left with an unspecified kind.
        DateTime Utc(int index)
            => DateTime.SpecifyKind(reader.GetDateTime(index), DateTimeKind.Utc);
    }

    internal static void Map(WebApplication app) => app.MapGet("/api/licensing/sessions", async (
        HttpContext context,
        ErpIdentityService identities,
        ErpDatabaseSettings settings,
        IMemoryCache cache,
        CancellationToken ct) =>
    {
        // Session lists change constantly and must not be stored by browsers or proxies.
        context.Response.Headers.CacheControl = "no-store";
        // Anonymous callers get 401 here, so only signed-in non-admins reach the 403 below.
        if (context.User.Identity?.IsAuthenticated != true) return Results.Unauthorized();
        if (!await CanRead(context, identities, ct))
            return Results.Json(new { message = "Aktif oturumları görüntülemek için ERP yönetici yetkisi gerekir." }, statusCode: 403);
        var seat = context.Items["webLicenseSeat"] as LicenseSeat;
        // A missing or disallowed seat, an empty license claim or a session claim that is not a
        // Guid all give 503.
        if (seat is null || !seat.Allowed
            || context.User.FindFirstValue("webLicenseId") is not { Length: > 0 } license
            || !Guid.TryParse(context.User.FindFirstValue("webLicenseSession"), out Guid current))
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        var sessions = await Read(settings,license,current,ct,cache);
        // The server's UTC clock is returned alongside, so the client can compare it with the
        // session timestamps.
        return Results.Ok(new { sessions,serverTimeUtc=DateTime.UtcNow });
    });
}
