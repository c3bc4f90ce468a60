/*
 * Builds a SQL WHERE condition from the grid filters that GridFilters.Parse accepts for the
 * allowed fields. Each filter adds one condition, and the conditions are joined with AND. Values
 * are added to the given command as numbered parameters, so the returned text must run on that
 * same command.
 */
using System.Data;
using System.Globalization;
using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The grid filters as a SQL condition on the list's own columns ([field]); every value is a
/// parameter of the command. No filter gives 1=1.
/// </summary>
internal static class GridSqlFilters
{
    internal static string Build(string? filters, SqlCommand command, IReadOnlyDictionary<string, string>? fields)
    {
        // When no field map is passed, the default GridFilters field map is used.
        fields ??= GridFilters.Fields;
        var conditions = new List<string> { "1=1" };
        foreach (var filter in GridFilters.Parse(filters, fields))
        {
            // Closing brackets are doubled, so a name such as a]b becomes [a]]b].
            var column = "[" + filter.Field.Replace("]", "]]") + "]";
            // Empty and notEmpty treat NULL and N'' the same way and need no parameter.
            if (filter.Operator == "empty") { conditions.Add($"({column} IS NULL OR {column}=N'')"); continue; }
            if (filter.Operator == "notEmpty") { conditions.Add($"({column} IS NOT NULL AND {column}<>N'')"); continue; }
            // The name follows the command's parameter count, so it stays unique even when the
            // command already holds parameters; with two present, the name is @gridFilter2.
            var name = "@gridFilter" + command.Parameters.Count;
            if (fields[filter.Field] == "number")
            {
                // The value is parsed with the invariant culture and thousands separators allowed,
                // so "1,5" reads as 15.
                command.Parameters.Add(name, SqlDbType.Decimal).Value = decimal.Parse(filter.Value, NumberStyles.Number, CultureInfo.InvariantCulture);
                // An operator not listed here falls through to <=.
                conditions.Add(column + filter.Operator switch { "eq" => "=", "neq" => "<>", "gt" => ">", "gte" => ">=", "lt" => "<", _ => "<=" } + name);
                continue;
            }
            command.Parameters.Add(name, SqlDbType.NVarChar, 100).Value = filter.Value;
            conditions.Add(filter.Operator switch
            {
                "eq" => $"{column}={name}",
                "neq" => $"({column} IS NULL OR {column}<>{name})",
                "contains" => $"CHARINDEX({name},{column})>0",
                "startsWith" => $"LEFT({column},LEN({name}))={name}",
                _ => $"RIGHT({column},LEN({name}))={name}"
            });
        }
        return string.Join(" AND ", conditions);
    }
}
