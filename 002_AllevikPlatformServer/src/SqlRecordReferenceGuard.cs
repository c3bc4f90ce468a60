using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Refuses to delete or renumber a record that other rows still point at. The referencing columns
/// are found in the database catalog: the declared foreign keys to the record's key and every column
/// carrying one of the given reference names. A reference the predicate (schema, table, column)
/// accepts is the caller's own and does not count. Identifiers come from the catalog and are
/// bracket-quoted; values go as parameters.
/// </summary>
internal static class SqlRecordReferenceGuard
{
    internal static async Task DemandNone(SqlConnection connection, SqlTransaction? transaction, int timeout, string table, string key, int id,
        IReadOnlyCollection<string> columns, Func<string, string, string, bool> allowed, CancellationToken ct, string? database = null)
    {
        var prefix = database is null ? "" : Q(database) + ".";
        var candidates = await SqlRowReader.Read(connection, transaction,
            $"SELECT s.name SchemaName,t.name TableName,c.name ColumnName FROM {prefix}sys.foreign_key_columns k " +
            $"JOIN {prefix}sys.tables t ON t.object_id=k.parent_object_id JOIN {prefix}sys.schemas s ON s.schema_id=t.schema_id " +
            $"JOIN {prefix}sys.columns c ON c.object_id=k.parent_object_id AND c.column_id=k.parent_column_id " +
            $"JOIN {prefix}sys.tables r ON r.object_id=k.referenced_object_id JOIN {prefix}sys.columns rc ON rc.object_id=k.referenced_object_id AND rc.column_id=k.referenced_column_id " +
            "WHERE r.name=@table AND rc.name=@key " +
            $"UNION SELECT c.TABLE_SCHEMA,c.TABLE_NAME,c.COLUMN_NAME FROM {prefix}INFORMATION_SCHEMA.COLUMNS c JOIN {prefix}INFORMATION_SCHEMA.TABLES x ON x.TABLE_SCHEMA=c.TABLE_SCHEMA AND x.TABLE_NAME=c.TABLE_NAME AND x.TABLE_TYPE='BASE TABLE' " +
            "WHERE c.COLUMN_NAME IN(SELECT [value] FROM OPENJSON(@columns))",
            timeout, ct, ("@table", table), ("@key", key), ("@columns", System.Text.Json.JsonSerializer.Serialize(columns)));
        foreach (var r in candidates)
        {
            string schema = Convert.ToString(r["SchemaName"])!, other = Convert.ToString(r["TableName"])!, column = Convert.ToString(r["ColumnName"])!;
            // The record's own key column is not a reference to itself.
            if (other == table && column == key || allowed(schema, other, column)) continue;
            var used = await SqlRowReader.Read(connection, transaction, $"SELECT TOP(1) 1 Used FROM {prefix}{Q(schema)}.{Q(other)} WHERE {Q(column)}=@id", timeout, ct, ("@id", id));
            if (used.Count > 0) throw new CardRuleException($"Kayıt başka kayıtlarda kullanılıyor ({other}.{column}); silinemez.", 409);
        }
    }

    /// <summary>
    /// The same check for a code (such as a department code): any row of the company whose named
    /// code column holds it blocks the change. Tables without SirketKodu are checked over all rows.
    /// </summary>
    internal static async Task DemandNoCode(SqlConnection connection, SqlTransaction? transaction, int timeout, string code, string company,
        IReadOnlyCollection<string> columns, Func<string, string, string, bool> allowed, CancellationToken ct, string? database = null)
    {
        var prefix = database is null ? "" : Q(database) + ".";
        var candidates = await SqlRowReader.Read(connection, transaction,
            "SELECT c.TABLE_SCHEMA SchemaName,c.TABLE_NAME TableName,c.COLUMN_NAME ColumnName,CASE WHEN EXISTS(SELECT 1 FROM " + prefix + "INFORMATION_SCHEMA.COLUMNS x WHERE x.TABLE_SCHEMA=c.TABLE_SCHEMA AND x.TABLE_NAME=c.TABLE_NAME AND x.COLUMN_NAME=N'SirketKodu') THEN 1 ELSE 0 END HasCompany " +
            $"FROM {prefix}INFORMATION_SCHEMA.COLUMNS c JOIN {prefix}INFORMATION_SCHEMA.TABLES t ON t.TABLE_SCHEMA=c.TABLE_SCHEMA AND t.TABLE_NAME=c.TABLE_NAME AND t.TABLE_TYPE='BASE TABLE' " +
            "WHERE c.COLUMN_NAME IN(SELECT [value] FROM OPENJSON(@columns))",
            timeout, ct, ("@columns", System.Text.Json.JsonSerializer.Serialize(columns)));
        foreach (var r in candidates)
        {
            string schema = Convert.ToString(r["SchemaName"])!, other = Convert.ToString(r["TableName"])!, column = Convert.ToString(r["ColumnName"])!;
            if (allowed(schema, other, column)) continue;
            var scoped = Convert.ToInt32(r["HasCompany"]) == 1 ? " AND SirketKodu=@company" : "";
            var used = await SqlRowReader.Read(connection, transaction, $"SELECT TOP(1) 1 Used FROM {prefix}{Q(schema)}.{Q(other)} WHERE {Q(column)}=@code{scoped}", timeout, ct, ("@code", code), ("@company", company));
            if (used.Count > 0) throw new CardRuleException($"Kod başka kayıtlarda kullanılıyor ({other}.{column}); değiştirilemez.", 409);
        }
    }

    static string Q(string name) => "[" + name.Replace("]", "]]") + "]";
}
