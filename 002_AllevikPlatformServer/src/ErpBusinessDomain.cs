namespace Allevik.Platform.Server;

/// <summary>
/// Module numbers of the ERP activity log (dbo.Log.ModuleNo).
/// </summary>
internal static class ErpBusinessDomain
{
    /// <summary>
    /// Stock items: material cards and their costs.
    /// </summary>
    internal const int StockItem = 1;
}

/// <summary>
/// Program numbers of the ERP activity log within a module (dbo.Log.ProgramNo).
/// </summary>
internal static class ErpBusinessOperation
{
    internal const int Card = 1;
}
