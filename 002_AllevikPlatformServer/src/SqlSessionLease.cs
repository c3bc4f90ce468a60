using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// An exclusive application lock owned by the connection's session, so it spans several
/// transactions. A lock still held elsewhere after 15 seconds answers 409; disposing releases it.
/// </summary>
internal sealed class SqlSessionLease : IAsyncDisposable
{
    private readonly SqlConnection connection;
    private readonly string resource;

    private SqlSessionLease(SqlConnection connection, string resource) { this.connection = connection; this.resource = resource; }

    internal static async Task<SqlSessionLease> Acquire(SqlConnection connection, string resource, CancellationToken ct)
    {
        await using var command = new SqlCommand("DECLARE @r int;EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Session',@LockTimeout=15000;SELECT @r", connection) { CommandTimeout = 30 };
        command.Parameters.AddWithValue("@resource", resource);
        // sp_getapplock returns a negative code when the lock was not granted.
        if (Convert.ToInt32(await command.ExecuteScalarAsync(ct)) < 0) throw new CardRuleException("İşlem başka bir oturumda sürüyor. Biraz sonra yeniden deneyin.", 409);
        return new SqlSessionLease(connection, resource);
    }

    public async ValueTask DisposeAsync()
    {
        // A closed connection has already given its session locks back.
        if (connection.State != System.Data.ConnectionState.Open) return;
        await using var command = new SqlCommand("EXEC sys.sp_releaseapplock @Resource=@resource,@LockOwner='Session'", connection);
        command.Parameters.AddWithValue("@resource", resource);
        await command.ExecuteNonQueryAsync();
    }
}
