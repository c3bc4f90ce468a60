using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record OrderBatchPreviewInput(
    int[] Ids,
    string Target,
    string Scope = "",
    OrderBatchNumberingOptions? Numbering = null,
    bool Hidden = false,
    bool SkipInactive = false);

internal sealed record OrderBatchSaveInput(
    OrderConversionInput[] Items,
    bool Confirmed = false,
    string Scope = "",
    OrderBatchNumberingOptions? Numbering = null,
    bool Hidden = false,
    bool SkipInactive = false);

internal sealed record OrderBatchFilterMemoryInput(
    string Target,
    string Scope,
    string? Filters);

/// <summary>
/// The customer-movement money fields that are removed from each row before it is sent.
/// </summary>
internal static class CustomerOrderMovementFields
{
    /// <summary>
    /// Names must match the row keys as each dictionary's comparer sees them; a field spelled
    /// differently is kept and sent.
    /// </summary>
    internal static readonly string[] Money =
    [
        "BrmFiyati", "Brut", "Net", "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6", "Isk7",
        "NetAnaBrmFiyat", "NetBrmFiyat", "GenelTutar", "EkKdv", "Kdv", "KdvOran",
        "DovizBirimFiyat", "DovizGenelTutar"
    ];

    //Removes the money fields from EVERY row object (by reference).
    internal static void Redact(IEnumerable<Dictionary<string, object?>> rows)
    {
        // The changes land on the yielded dictionaries, so the rows later sent must be these same
        // instances.
        foreach (Dictionary<string, object?> row in rows)
        {
            foreach (string field in Money)
            {
                // Removing a key that is absent does nothing, so rows lacking some of these fields
                // pass through unchanged.
                row.Remove(field);
            }
        }
    }
}

internal sealed record OrderEditorContext(
    OrderMode Mode,
    CustomerAccess Access,
    Dictionary<string, object?> Company,
    Dictionary<string, object?> User);

/// <summary>The link-audit log filter.</summary>
internal sealed record OrderLinkAuditFilter(DateTime From, DateTime To, int Type = 0, int Status = 0);

internal sealed record OrderPreShipmentControlInput(string Scope);
