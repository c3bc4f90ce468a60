namespace Allevik.Platform.Server;

/// <summary>
/// A plain success answer: serialized as { "value": ... }.
/// </summary>
internal sealed record Ok<T>(T Value);
