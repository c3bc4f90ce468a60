namespace Allevik.Platform.Server;

/// <summary>
/// The clients of the AI image-to-text and text-improve endpoints (Ai:* settings). Each is built
/// once at startup from its endpoint, API key, key header, model and timeout; offlineKey is the
/// key that marks a local model server needing no key.
/// </summary>
internal abstract class ModelEndpointClient(string? endpoint, string? apiKey, string? apiKeyHeader, string? model,
    TimeSpan timeout, string offlineKey)
{
    protected string? Endpoint { get; } = endpoint;
    protected string? ApiKey { get; } = apiKey == offlineKey ? null : apiKey;
    protected string? ApiKeyHeader { get; } = apiKeyHeader;
    protected string? Model { get; } = model;
    protected TimeSpan Timeout { get; } = timeout;
}

internal sealed class StockPriceImageParser(string? endpoint, string? apiKey, string? apiKeyHeader, string? model, TimeSpan timeout, string offlineKey)
    : ModelEndpointClient(endpoint, apiKey, apiKeyHeader, model, timeout, offlineKey);

internal sealed class DocumentDrawingSource(string? endpoint, string? apiKey, string? apiKeyHeader, string? model, TimeSpan timeout, string offlineKey)
    : ModelEndpointClient(endpoint, apiKey, apiKeyHeader, model, timeout, offlineKey);

internal sealed class SupplierDrawingSender(string? endpoint, string? apiKey, string? apiKeyHeader, string? model, TimeSpan timeout, string offlineKey)
    : ModelEndpointClient(endpoint, apiKey, apiKeyHeader, model, timeout, offlineKey);

internal sealed class ProductTextImproverClient(string? endpoint, string? apiKey, string? apiKeyHeader, string? model, TimeSpan timeout, string offlineKey)
    : ModelEndpointClient(endpoint, apiKey, apiKeyHeader, model, timeout, offlineKey);

internal static class OllamaModelClient
{
    /// <summary>
    /// The API key value that stands for a local Ollama server, which takes no key.
    /// </summary>
    internal const string OfflineKey = "ollama";
}
