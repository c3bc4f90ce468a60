namespace Allevik.Platform.Server;

/// <summary>
/// The "RetailAgent" section: the store agents' transports and the serial lookup timeout.
/// </summary>
internal sealed record RetailAgentSettings
{
    public string[] Transports { get; init; } = [];
    public int SerialTimeoutSeconds { get; init; } = 10;

    /// <summary>
    /// Transports trimmed, without blanks and repeats (ignoring case), in their first order.
    /// </summary>
    internal RetailAgentSettings NormalizedTransports() => this with
    {
        Transports = (Transports ?? []).Select(t => t?.Trim()).Where(t => !string.IsNullOrEmpty(t))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()!
    };
}

/// <summary>
/// Reads serial numbers from the store agents over the process-wide client given at startup.
/// </summary>
internal sealed class RetailAgentSerialService(HttpClient http)
{
    readonly HttpClient http = http;
}

/// <summary>
/// The folder (App_Data/RetailAgent) where messages for the store agents wait.
/// </summary>
internal sealed class RetailAgentQueue(string directory)
{
    internal string Directory { get; } = directory;
}

internal static class RetailAgent
{
    internal const string MasterNormalClientName = "RetailAgentMasterNormal";
}

internal static class RetailAgentCompanyMaster
{
    internal const string ClientName = "RetailAgentCompanyMaster";
}

internal static class RetailAgentNormalUpdate
{
    internal const string MasterClientName = "RetailAgentNormalUpdateMaster";
}

internal static class RetailAgentMenu
{
    internal const string ClientName = "RetailAgentMenu";
}

internal sealed class RetailAgentProductRuleQuery;
internal sealed class RetailAgentProductRuleWrite;
