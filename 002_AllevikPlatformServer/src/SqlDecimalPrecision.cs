namespace Allevik.Platform.Server;

internal static class SqlDecimalPrecision
{
    /// <summary>
    /// From rows of sys.columns (name, scale), a check that a value fits its column's scale without
    /// rounding; a value that would be rounded is refused.
    /// </summary>
    internal static Action<decimal, string> Checker(IEnumerable<Dictionary<string, object?>> schema)
    {
        var scales = schema.ToDictionary(r => Convert.ToString(r["name"]) ?? "", r => Convert.ToInt32(r["scale"] ?? 0), StringComparer.OrdinalIgnoreCase);
        return (value, column) =>
        {
            if (!scales.TryGetValue(column, out var scale)) throw new ArgumentException("Sütun bulunamadı: " + column);
            if (Math.Round(value, scale) != value) throw new ArgumentException($"{column} değeri {scale} ondalık basamağa sığmıyor.");
        };
    }
}
