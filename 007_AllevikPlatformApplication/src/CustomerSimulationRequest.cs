/*
 * Input for a customer simulation: flags, reference date, rows and payment lines.
 */
namespace Allevik.Platform.Application;

public sealed record CustomerSimulationRequest(
    bool Collection,
    DateTime Today,
    CustomerSimulationRow[] Rows,
    CustomerMaturityLine[] Payments,
    bool Allocate = false);
