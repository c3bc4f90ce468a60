using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// A result column: Title is the column name, DataType the report column type when known and Kind
/// the grid kind (number, date, bool, text).
/// </summary>
internal sealed record ExcelQueryColumn(string Title, string? DataType, string Kind);
internal sealed record ExcelQueryResult(ExcelQueryColumn[] Columns, List<object?[]> Rows);

/// <summary>
/// Runs a saved or drafted report query: one SELECT statement, given its parameters by name plus
/// the session's @company, @codes, @departments (JSON arrays), @unrestricted and @hidden, so the
/// query can keep to the user's scope. A preview returns at most 200 rows.
/// </summary>
internal static class ExcelFunctionQuery
{
    private const int PreviewRows = 200;

    internal static async Task<ExcelQueryResult> Run(SqlConnection c, string company, CustomerAccess access, int timeout, string? sql, ExcelFunctionParameter[] parameters, bool preview, bool hidden, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sql)) throw new ArgumentException("Sorgu boş.");
        var script = new TSql160Parser(true).Parse(new StringReader(sql), out var errors) as TSqlScript;
        if (errors.Count > 0 || script is null) throw new ArgumentException("Sorgu çözümlenemedi: " + (errors.Count > 0 ? errors[0].Message : ""));
        // Only a single SELECT that writes nowhere is run.
        var statements = script.Batches.SelectMany(b => b.Statements).ToArray();
        if (statements is not [SelectStatement { Into: null }]) throw new ArgumentException("Sorgu yalnız tek bir SELECT ifadesi olabilir.");
        await using var command = new SqlCommand(sql, c) { CommandTimeout = timeout };
        var today = MailScheduleRules.IstanbulNow().Date;
        foreach (var parameter in parameters.Where(p => !string.IsNullOrEmpty(p.Name)))
            command.Parameters.AddWithValue("@" + parameter.Name!.TrimStart('@'), ExcelFunctionRules.Value(parameter.Type, parameter.Deger, today));
        foreach (var (name, value) in new (string, object)[] { ("@company", company), ("@codes", JsonSerializer.Serialize(access.Codes)), ("@departments", JsonSerializer.Serialize(access.Departments)), ("@unrestricted", access.Unrestricted), ("@hidden", hidden) })
            if (!command.Parameters.Contains(name)) command.Parameters.AddWithValue(name, value);
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleResult, ct);
        var columns = Enumerable.Range(0, reader.FieldCount).Select(i => Column(reader.GetName(i), reader.GetFieldType(i))).ToArray();
        var rows = new List<object?[]>();
        while ((!preview || rows.Count < PreviewRows) && await reader.ReadAsync(ct))
        {
            var row = new object?[reader.FieldCount];
            for (var i = 0; i < row.Length; i++) row[i] = await reader.IsDBNullAsync(i, ct) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return new ExcelQueryResult(columns, rows);
    }

    private static ExcelQueryColumn Column(string name, Type type) => Type.GetTypeCode(type) switch
    {
        TypeCode.Byte or TypeCode.Int16 or TypeCode.Int32 => new(name, "int", "number"),
        TypeCode.Int64 => new(name, "long", "number"),
        TypeCode.Decimal or TypeCode.Double or TypeCode.Single => new(name, "decimal", "number"),
        TypeCode.DateTime => new(name, "dateTime", "date"),
        TypeCode.Boolean => new(name, "boolean", "bool"),
        TypeCode.String => new(name, "string", "text"),
        _ => new(name, null, "text")
    };
}

/// <summary>Turns a query parameter's text value into the value of its .NET type.</summary>
internal static class ExcelFunctionRules
{
    /// <summary>
    /// A blank date, or "Bugün", is today; other dates are read as yyyy-MM-dd or dd.MM.yyyy. Numbers
    /// accept either decimal separator.
    /// </summary>
    internal static object Value(string? type, string? value, DateTime today)
    {
        var text = (value ?? "").Trim();
        try
        {
            return type switch
            {
                "System.DateTime" => text is "" || text.Equals("Bugün", StringComparison.OrdinalIgnoreCase) ? today
                    : DateTime.ParseExact(text, ["yyyy-MM-dd", "dd.MM.yyyy", "yyyy-MM-ddTHH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None),
                "System.Int32" or "System.Int16" or "System.Byte" => int.Parse(text, CultureInfo.InvariantCulture),
                "System.Int64" => long.Parse(text, CultureInfo.InvariantCulture),
                "System.Decimal" or "System.Double" or "System.Single" => decimal.Parse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture),
                "System.Boolean" => text is "1" || bool.Parse(text is "0" ? "false" : text),
                _ => value ?? ""
            };
        }
        catch (FormatException) { throw new ArgumentException("Parametre değeri türüne uymuyor: " + value); }
    }
}
