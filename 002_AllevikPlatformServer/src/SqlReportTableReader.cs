/*
 * Executes caller-supplied SQL with bound parameters and turns its first result set into a
 * ReportDataTable under the given name. Column names and types are taken from the reader before
 * any row is read, so a result with no rows still yields its columns.
 */
using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Runs one parameterized query into a report table: the columns as the result set names and
/// types them, the rows with DBNull read as null.
/// </summary>
internal static class SqlReportTableReader
{
    internal static async Task<ReportDataTable> Read(SqlConnection connection, SqlTransaction? transaction, string name, string sql, int timeout, CancellationToken ct,
        params (string Name, object? Value)[] args)
    {
        await using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        // A value from SqlXmlList.Serialize is bound as an xml parameter, and null is bound as
        // DBNull so the query sees SQL NULL.
        foreach (var (parameter, value) in args)
            if (value is SqlXmlList.Parameter xml) command.Parameters.Add(parameter, System.Data.SqlDbType.Xml).Value = xml.Xml;
            else command.Parameters.AddWithValue(parameter, value ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => new ReportDataColumn(reader.GetName(i), CustomerGuideReportStore.SqlType(reader.GetFieldType(i)))).ToArray();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            // Rows are keyed by column name, so if two columns share a name, the later column's
            // value replaces the earlier one's.
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return new(name, columns, rows);
    }
}
