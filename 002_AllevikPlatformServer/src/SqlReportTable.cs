using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Runs one parameterized query and returns its first result set as a named report table. The
/// columns come from the result's schema, so a query without rows still describes its table.
/// </summary>
internal static class SqlReportTable
{
    internal static Task<ReportDataTable> Read(SqlConnection connection, SqlTransaction? transaction, string name, string sql, int timeout,
        CancellationToken ct, params (string Name, object? Value)[] args) => SqlReportTableReader.Read(connection, transaction, name, sql, timeout, ct, args);
}
