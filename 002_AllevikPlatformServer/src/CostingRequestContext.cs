/*
 * Two immutable records: one carries the caller's identity and permission flags, the other a
 * costing request's scope and filter.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record ProductionCostingContext(
    string Company,
    int UserId,
    string Name,
    string Scope,
    CustomerAccess Access,
    bool Admin,
    bool CanPrices);

/// <summary>
/// When omitted, Version defaults to null and ConfirmLocked to false.
/// </summary>
internal sealed record ProductionCostingRequest(
    string Scope,
    ProductionCostingFilter Filter,
    string? Version = null,
    bool ConfirmLocked = false);
