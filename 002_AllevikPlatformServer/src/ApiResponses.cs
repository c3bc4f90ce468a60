namespace Allevik.Platform.Server;

/// <summary>Wraps a success value as { "value": ... }.</summary>
internal static class ApiResponses
{
    internal static Ok<T> Ok<T>(T value) => new(value);
}
