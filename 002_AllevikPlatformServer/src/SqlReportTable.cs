using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Runs one parameterized query and returns its first result set as a named report table. The
/// columns come from the result's schema, so a query without rows still describes its table.
/// </summary>
internal static class SqlReportTable
{
    internal static async Task<ReportDataTable> Read(SqlConnection connection, SqlTransaction? transaction, string name, string sql, int timeout,
        CancellationToken ct, params (string Name, object? Value)[] args)
    {
        using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        foreach (var (parameter, value) in args) command.Parameters.AddWithValue(parameter, value ?? DBNull.Value);
        using var reader = await command.ExecuteReaderAsync(ct);
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), Type(reader.GetFieldType(i)))).ToArray();
        var rows = new List<Dictionary<string, object?>>();
        // DBNull values become null in each row.
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return new(name, columns, rows);
    }

    /// <summary>
    /// The report column type of a SQL result column; anything not numeric, boolean, dated or
    /// binary is text.
    /// </summary>
    static string Type(Type type) => System.Type.GetTypeCode(type) switch
    {
        TypeCode.Boolean => "boolean",
        TypeCode.Byte or TypeCode.Int16 or TypeCode.Int32 or TypeCode.Int64 => "int",
        TypeCode.Decimal or TypeCode.Double or TypeCode.Single => "decimal",
        TypeCode.DateTime => "dateTime",
        _ => type == typeof(byte[]) ? "base64Binary" : "string",
    };
}
