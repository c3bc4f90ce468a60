namespace Allevik.Platform.Application.PreAccounting;

/// <summary>The user's saved options of the pre-accounting balance sheet (ErpPreferences.Balance).</summary>
public sealed record BalanceOptions;
