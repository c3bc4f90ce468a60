namespace Allevik.Platform.Server;

/// <summary>
/// Reads optional fields of a request or stored row.
/// </summary>
internal static class ErpJsonRequestReader
{
    /// <summary>
    /// Whether the field is there with a value, and the value; a missing key and a null both read as
    /// absent.
    /// </summary>
    internal static (bool present, object? value) OptionalField(IReadOnlyDictionary<string, object?> row, string name)
        => row.TryGetValue(name, out var value) && value is not null and not DBNull ? (true, value) : (false, null);
}
