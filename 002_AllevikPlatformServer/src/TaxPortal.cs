namespace Allevik.Platform.Server;

/// <summary>
/// TaxPortalRecords:Directory, trimmed of spaces and quotes; null when unset.
/// </summary>
internal sealed class TaxPortalSettings
{
    public string? Directory { get; init; }
}

internal sealed class TaxPortalRecord;
internal sealed class TaxPortalFileStore;
