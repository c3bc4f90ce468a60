using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// SQL of the user and permission-group screens, run on the caller's connection and transaction.
/// </summary>
internal sealed class UserManagementStore(ErpDatabaseSettings settings)
{
    internal Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args)
        => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);

    /// <summary>
    /// Returns the number of rows the command changed.
    /// </summary>
    internal async Task<int> Execute(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args)
    {
        using var command = new SqlCommand(sql, c, t) { CommandTimeout = settings.CommandTimeoutSeconds };
        foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return await command.ExecuteNonQueryAsync(ct);
    }
}
