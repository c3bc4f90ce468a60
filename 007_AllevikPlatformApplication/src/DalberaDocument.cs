namespace Allevik.Platform.Application;

/// <summary>
/// One Dalbera slip to import: Mode 0–1 carry an order slip, 2 a current-account slip and 3 a
/// cash slip; ManualNumber is the record number the user typed, if any.
/// </summary>
public sealed record DalberaDocument(int Mode, DalbeRaOrderSlip? Order, DalbeRaCurrAccSlip? Credit, DalbeRaSafeDepositSlip? Cash, string? ManualNumber);
