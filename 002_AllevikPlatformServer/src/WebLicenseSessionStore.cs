using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// A held seat's activity: when it was last used, whether it was locked, and after how many idle
/// minutes it locks by itself.
/// </summary>
internal sealed record WebLicenseSessionActivity(DateTime LastSeenAt, bool Locked, int LockMinutes);

/// <summary>
/// Activity and screen lock of the seats in dbo.WebLicenseSession.
/// </summary>
internal sealed class WebLicenseSessionStore(ErpDatabaseSettings settings)
{
    const int LockMinutes = 5;

    /// <summary>
    /// The activity of an unexpired seat of this licence and user, or null. touch marks it used
    /// now; unlock also clears its lock; an operating session is touched without lifting a lock.
    /// </summary>
    internal async Task<WebLicenseSessionActivity?> ActivityState(string license, Guid session, int user, bool touch, bool unlock,
        CancellationToken ct, bool operating = false)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "DECLARE @now datetime2=SYSUTCDATETIME();" +
            "UPDATE dbo.WebLicenseSession SET LastSeenAt=CASE WHEN @touch=1 AND (@unlock=1 OR (LockedAt IS NULL AND LastSeenAt>DATEADD(minute,-@lock,@now))) THEN @now ELSE LastSeenAt END," +
            "LockedAt=CASE WHEN @unlock=1 THEN NULL ELSE LockedAt END " +
            "OUTPUT INSERTED.LastSeenAt,CONVERT(bit,CASE WHEN INSERTED.LockedAt IS NULL THEN 0 ELSE 1 END) Locked " +
            "WHERE SessionId=@session AND LicenseId=@license AND UserId=@user AND ExpiresAt>@now",
            settings.CommandTimeoutSeconds, ct, ("@touch", touch || operating), ("@unlock", unlock), ("@lock", LockMinutes),
            ("@session", session), ("@license", license), ("@user", user));
        return rows.Count == 0 ? null : new(Convert.ToDateTime(rows[0]["LastSeenAt"]), rows[0]["Locked"] is true, LockMinutes);
    }

    /// <summary>
    /// Locks the seat now; false when the seat is not held.
    /// </summary>
    internal async Task<bool> Lock(string license, Guid session, int user, CancellationToken ct)
    {
        await using var connection = new SqlConnection(settings.SystemConnectionString);
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "UPDATE dbo.WebLicenseSession SET LockedAt=COALESCE(LockedAt,SYSUTCDATETIME()) OUTPUT INSERTED.SessionId " +
            "WHERE SessionId=@session AND LicenseId=@license AND UserId=@user AND ExpiresAt>SYSUTCDATETIME()",
            settings.CommandTimeoutSeconds, ct, ("@session", session), ("@license", license), ("@user", user));
        return rows.Count > 0;
    }
}
