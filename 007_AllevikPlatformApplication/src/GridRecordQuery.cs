using System.Globalization;

namespace Allevik.Platform.Application;

/// <summary>
/// Applies a grid's search, column filters and sort to rows already in memory. Fields maps each
/// allowed column to "number" or "text"; Filters is the grid's JSON filter list, read by
/// GridFilters.Parse against those fields.
/// </summary>
public static class GridRecordQuery
{
    public static IEnumerable<Dictionary<string, object>> Apply(IEnumerable<Dictionary<string, object>> rows, IReadOnlyDictionary<string, string> fields,
        string? sort, bool descending, string? search, string? filters)
    {
        var text = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), ignoreCase: true);
        string Text(Dictionary<string, object> row, string field) => Convert.ToString(row.GetValueOrDefault(field), CultureInfo.InvariantCulture) ?? "";
        var list = rows.ToList();
        // The search matches any allowed column, case-insensitively.
        if (!string.IsNullOrWhiteSpace(search))
            list = list.Where(r => fields.Keys.Any(f => Text(r, f).Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase))).ToList();
        foreach (var f in GridFilters.Parse(filters, fields))
        {
            var kind = fields[f.Field];
            // Filters combine with AND. Number columns compare as decimals, text ones under Turkish rules.
            list = list.Where(r =>
            {
                var value = Text(r, f.Field);
                if (f.Operator == "empty") return value.Length == 0;
                if (f.Operator == "notEmpty") return value.Length > 0;
                if (kind == "number")
                {
                    var wanted = decimal.Parse(f.Value, NumberStyles.Number, CultureInfo.InvariantCulture);
                    var n = r.GetValueOrDefault(f.Field) is { } o and not DBNull ? Convert.ToDecimal(o, CultureInfo.InvariantCulture) : 0;
                    return f.Operator switch { "eq" => n == wanted, "neq" => n != wanted, "gt" => n > wanted, "gte" => n >= wanted, "lt" => n < wanted, "lte" => n <= wanted, _ => throw new ArgumentException("Filtre işlemi geçersiz.") };
                }
                return f.Operator switch
                {
                    "eq" => text.Compare(value, f.Value) == 0, "neq" => text.Compare(value, f.Value) != 0,
                    "contains" => value.Contains(f.Value, StringComparison.CurrentCultureIgnoreCase),
                    "startsWith" => value.StartsWith(f.Value, StringComparison.CurrentCultureIgnoreCase),
                    "endsWith" => value.EndsWith(f.Value, StringComparison.CurrentCultureIgnoreCase),
                    _ => throw new ArgumentException("Filtre işlemi geçersiz.")
                };
            }).ToList();
        }
        if (string.IsNullOrEmpty(sort)) return list;
        if (!fields.TryGetValue(sort, out var sortKind)) throw new ArgumentException("Sıralama alanı geçersiz.");
        // Ties keep their incoming order, as LINQ ordering is stable.
        return sortKind == "number"
            ? (descending ? list.OrderByDescending(r => Convert.ToDecimal(r.GetValueOrDefault(sort) is DBNull ? null : r.GetValueOrDefault(sort), CultureInfo.InvariantCulture)) : list.OrderBy(r => Convert.ToDecimal(r.GetValueOrDefault(sort) is DBNull ? null : r.GetValueOrDefault(sort), CultureInfo.InvariantCulture)))
            : (descending ? list.OrderByDescending(r => Text(r, sort), text) : list.OrderBy(r => Text(r, sort), text));
    }
}
