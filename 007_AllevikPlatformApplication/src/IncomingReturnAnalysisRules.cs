namespace Allevik.Platform.Application;

/// <summary>
/// Rows of the incoming return analysis: each returned material against the price it was sold at.
/// </summary>
public static class IncomingReturnAnalysisRules
{
    public sealed record IadeAnalizSatiri(int MaterialId, string Code, string Name, string Category, decimal Quantity, decimal ReturnPrice, decimal SalePrice, decimal Difference);

    public sealed record KategoriOzetSatiri(string Category, decimal Quantity, decimal Difference);
}
