using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Inserts a row when id is 0 and returns the new key; otherwise updates the row with that key
/// and returns id. Column names come from the caller's code, values always travel as parameters.
/// </summary>
internal static class SqlRecordWriter
{
    internal static Task<int> Write(SqlConnection connection, SqlTransaction? transaction, string table, string key, int id,
        Dictionary<string, object?> values, int timeout, CancellationToken ct) =>
        Run(connection, transaction, table, key, id, values, timeout, false, ct);

    /// <summary>
    /// The same write for the ERP's own document tables, which carry triggers: the new key is read
    /// with SCOPE_IDENTITY, since an OUTPUT clause is refused on a table with triggers.
    /// </summary>
    internal static Task<int> WriteSourceReceipt(SqlConnection connection, SqlTransaction? transaction, string table, string key, int id,
        Dictionary<string, object?> values, int timeout, CancellationToken ct) =>
        Run(connection, transaction, table, key, id, values, timeout, true, ct);

    static async Task<int> Run(SqlConnection connection, SqlTransaction? transaction, string table, string key, int id,
        Dictionary<string, object?> values, int timeout, bool triggers, CancellationToken ct)
    {
        // An update never rewrites the key itself.
        var fields = values.Keys.Where(k => id == 0 || !string.Equals(k, key, StringComparison.OrdinalIgnoreCase)).ToArray();
        using var command = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = timeout };
        for (int i = 0; i < fields.Length; i++) command.Parameters.AddWithValue("@p" + i, values[fields[i]] ?? DBNull.Value);
        string Name(string name) => "[" + name.Replace("]", "]]") + "]";
        if (id == 0)
        {
            string columns = string.Join(",", fields.Select(Name)), parameters = string.Join(",", fields.Select((_, i) => "@p" + i));
            string insert = fields.Length == 0 ? $"INSERT dbo.{Name(table)}" : $"INSERT dbo.{Name(table)}({columns})";
            string rest = fields.Length == 0 ? " DEFAULT VALUES" : $" VALUES({parameters})";
            command.CommandText = triggers
                ? insert + rest + "; SELECT CONVERT(int,SCOPE_IDENTITY())"
                : insert + $" OUTPUT CONVERT(int,INSERTED.{Name(key)})" + rest;
            return Convert.ToInt32(await command.ExecuteScalarAsync(ct));
        }
        if (fields.Length == 0) return id;
        command.CommandText = $"UPDATE dbo.{Name(table)} SET {string.Join(",", fields.Select((f, i) => Name(f) + "=@p" + i))} WHERE {Name(key)}=@id";
        command.Parameters.AddWithValue("@id", id);
        // A row deleted since it was read is reported like any other concurrent change.
        if (await command.ExecuteNonQueryAsync(ct) == 0) throw new Allevik.Platform.Application.CardRuleException("Kayıt bulunamadı veya değişti. Yeniden açın.", 409);
        return id;
    }
}
