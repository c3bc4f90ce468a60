using System.Net;
using System.Security.Claims;

namespace Allevik.Platform.Server;

internal sealed partial class WebLoginNetwork
{
    /// <summary>
    /// The client's address, the public address it reported (or its own when public), and whether
    /// it signs in from inside: from a private network, or from this server's own public address.
    /// </summary>
    public Task<WebLoginNetworkInfo> Resolve(HttpContext context, CancellationToken ct)
    {
        var client = Normalize(context.Connection.RemoteIpAddress);
        string? reported = context.User.FindFirstValue("webLicenseId") is { Length: > 0 } license
            && Guid.TryParse(context.User.FindFirstValue("webLicenseSession"), out var session)
            && int.TryParse(context.User.FindFirstValue("erpUserId"), out var user)
                ? WebReportedPublicIp.Read(cache, license, session, user) : null;
        string? clientPublic = reported ?? (client is not null && Public(client) ? client.ToString() : null);
        string? serverPublic = Microsoft.Extensions.Caching.Memory.CacheExtensions.Get<string>(cache, ServerPublicIpKey);
        bool? inside = client is null ? null : !Public(client) || serverPublic is not null && serverPublic == clientPublic;
        return Task.FromResult(new WebLoginNetworkInfo(client?.ToString(), clientPublic, serverPublic, inside));
    }

    /// <summary>
    /// The cache entry holding this server's public address once it is known.
    /// </summary>
    internal const string ServerPublicIpKey = "Web App server public IP";
}

/// <summary>
/// The sign-in network audit (dbo.WebLoginNetworkAudit) the active sessions list reads.
/// </summary>
internal sealed class WebLoginSecurityStore(ErpDatabaseSettings settings)
{
    internal async Task Audit(Guid session, int user, string outcome, WebLoginNetworkInfo network, CancellationToken ct)
    {
        await using var connection = new Microsoft.Data.SqlClient.SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        await SqlRowReader.Read(connection, null,
            "INSERT dbo.WebLoginNetworkAudit(SessionId,UserId,Outcome,ClientIp,ClientPublicIp,ServerPublicIp,Inside,CreatedAt) VALUES(@session,@user,@outcome,@ip,@public,@server,@inside,SYSUTCDATETIME())",
            settings.CommandTimeoutSeconds, ct, ("@session", session), ("@user", user), ("@outcome", outcome), ("@ip", network.ClientIp),
            ("@public", network.ClientPublicIp), ("@server", network.ServerPublicIp), ("@inside", network.Inside));
    }
}
