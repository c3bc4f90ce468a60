namespace Allevik.Platform.Server;

/// <summary>
/// Reading one field of an ERP row as the prints need it: a missing key or a database null reads
/// as 0 or an empty text.
/// </summary>
internal sealed partial class ReportSnapshotReader
{
    private static object? Value(Dictionary<string, object?> row, string name) => row.GetValueOrDefault(name) is DBNull ? null : row.GetValueOrDefault(name);
    private static object? Get(Dictionary<string, object?> row, string name) => Value(row, name);
    private static int Int(Dictionary<string, object?> row, string name) => Value(row, name) is { } v ? Convert.ToInt32(v) : 0;
    private static decimal Dec(Dictionary<string, object?> row, string name) => Value(row, name) is { } v ? Convert.ToDecimal(v) : 0m;
    private static decimal Money(Dictionary<string, object?> row, string name) => Dec(row, name);
    private static string Text(Dictionary<string, object?> row, string name) => Convert.ToString(Value(row, name)) ?? "";
    private static string Str(Dictionary<string, object?> row, string name) => Text(row, name);
    private static string S(Dictionary<string, object?> row, string name) => Text(row, name);

    /// <summary>A new, empty row of the named report table, filled field by field.</summary>
    private static Dictionary<string, object?> Blank(string table) => [];
    private static Dictionary<string, object?> Row(string table) => Blank(table);

    /// <summary>The comma-separated fields of the row, in order, go to set from index offset on.</summary>
    private static void Copy(Dictionary<string, object?> row, string names, int offset, Action<int, object?> set)
    {
        var fields = names.Split(',');
        for (var i = 0; i < fields.Length; i++) set(offset + i, Value(row, fields[i]));
    }

    private static void CopyMany(Dictionary<string, object?> row, string names, int offset, Action<int, object?> set) => Copy(row, names, offset, set);
}
