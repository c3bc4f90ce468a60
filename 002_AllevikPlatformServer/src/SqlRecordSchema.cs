using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The live columns of a dbo table, read from sys.columns, and the checks a write makes against
/// them before it reaches SQL Server.
/// </summary>
internal static class SqlRecordSchema
{
    /// <summary>
    /// One row per column: name, type, system_type_id, length (characters; -1 for max), precision,
    /// scale, nullable, identityColumn, generated (computed) and defaultId. A missing table gives
    /// an empty list.
    /// </summary>
    internal static Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, SqlTransaction? transaction,
        string table, int timeout, CancellationToken ct) =>
        SqlRowReader.Read(connection, transaction,
            "SELECT c.name,TYPE_NAME(c.system_type_id) type,CONVERT(int,c.system_type_id) system_type_id," +
            "CASE WHEN c.max_length<0 THEN -1 WHEN TYPE_NAME(c.system_type_id) IN ('nvarchar','nchar') THEN c.max_length/2 ELSE c.max_length END length," +
            "CONVERT(int,c.precision) precision,CONVERT(int,c.scale) scale,c.is_nullable nullable,c.is_identity identityColumn," +
            "c.is_computed generated,c.default_object_id defaultId FROM sys.columns c WHERE c.object_id=OBJECT_ID(@table) ORDER BY c.column_id",
            timeout, ct, ("@table", "dbo." + table));

    /// <summary>
    /// Refuses unknown, identity and computed columns, NULL in a NOT NULL column and text longer
    /// than its column. An insert must also give every NOT NULL column that has no default.
    /// </summary>
    internal static void Validate(List<Dictionary<string, object?>> schema, IReadOnlyDictionary<string, object?> values, bool insert = false)
    {
        var columns = schema.ToDictionary(c => Convert.ToString(c["name"])!, StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in values)
        {
            if (!columns.TryGetValue(name, out var column) || column["identityColumn"] is true || column["generated"] is true)
                throw new CardRuleException("Alan yazılabilir değil: " + name, 400);
            if (value is null && column["nullable"] is false)
                throw new CardRuleException("Alan boş bırakılamaz: " + name, 400);
            int length = Convert.ToInt32(column["length"]);
            if (value is string text && length > 0 && Convert.ToString(column["type"]) is "nvarchar" or "varchar" or "nchar" or "char" && text.Length > length)
                throw new CardRuleException($"{name} alanı en fazla {length} karakter olabilir.", 400);
        }
        if (!insert) return;
        foreach (var column in schema.Where(c => c["nullable"] is false && c["identityColumn"] is false && c["generated"] is false
                     && Convert.ToInt32(c["defaultId"]) == 0 && !values.ContainsKey(Convert.ToString(c["name"])!)))
            throw new CardRuleException("Zorunlu alan eksik: " + column["name"], 400);
    }

    /// <summary>
    /// The value as the column stores it: rounded to the column's scale, away from zero, so 1.005
    /// becomes 1.01 at scale 2. A value beyond the column's precision is refused.
    /// </summary>
    internal static decimal ComputedDecimal(List<Dictionary<string, object?>> schema, string field, decimal value)
    {
        var column = schema.SingleOrDefault(c => string.Equals(Convert.ToString(c["name"]), field, StringComparison.OrdinalIgnoreCase))
            ?? throw new CardRuleException("Alan bulunamadı: " + field, 409);
        if (Convert.ToString(column["type"]) is not ("decimal" or "numeric")) return value;
        int scale = Math.Min(28, Convert.ToInt32(column["scale"])), precision = Convert.ToInt32(column["precision"]);
        decimal rounded = decimal.Round(value, scale, MidpointRounding.AwayFromZero);
        // precision - scale digits are left before the decimal point.
        if (precision - scale < 29 && Math.Abs(decimal.Truncate(rounded)) >= (decimal)Math.Pow(10, precision - scale))
            throw new CardRuleException(field + " alanı sayısal sınırı aşıyor.", 400);
        return rounded;
    }
}
