namespace Allevik.Platform.Application;

/// <summary>
/// The production costing period and options: only kilogram units, free productions only, and
/// expenses named by their accounting accounts.
/// </summary>
public sealed record ProductionCostingFilter(DateTime From, DateTime To, bool KilogramsOnly = false, bool HideNormalProduction = false, bool AccountingNames = false, bool LockVouchers = false);
