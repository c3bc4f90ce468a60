namespace Allevik.Platform.Application;

/// <summary>
/// The warnings the user has already confirmed for a sales invoice the program generates: the
/// stock warning and the customer's risk limit.
/// </summary>
public sealed record GeneratedSalesConfirmations(bool StockWarning = false, bool RiskLimit = false);
