using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Runs one parameterized command and returns its first result set, one dictionary per row.
/// </summary>
internal static class SqlRowReader
{
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, SqlTransaction? transaction,
        string sql, int timeout, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        // A null value is sent as SQL NULL, a value list as xml.
        foreach (var (name, value) in args)
            if (value is SqlXmlList.Parameter xml) command.Parameters.Add(name, System.Data.SqlDbType.Xml).Value = xml.Xml;
            else command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return await Read(command, ct);
    }

    /// <summary>
    /// Runs a command the caller has prepared.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlCommand command, CancellationToken ct)
    {
        using var reader = await command.ExecuteReaderAsync(ct);
        return await Rows(reader, ct);
    }

    /// <summary>
    /// The rows of a reader's current result set.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Rows(SqlDataReader reader, CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object?>>();
        // DBNull values become null in each row.
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
}
