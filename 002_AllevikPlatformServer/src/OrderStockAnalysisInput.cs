namespace Allevik.Platform.Server;

/// <summary>
/// The stock analysis of orders between two dates over the given warehouses; MaterialType 0 is
/// every material type.
/// </summary>
internal sealed record OrderStockAnalysisInput(DateTime From, DateTime To, string[] Warehouses, int MaterialType = 0);
