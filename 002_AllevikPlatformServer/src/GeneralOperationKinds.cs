namespace Allevik.Platform.Server;

/// <summary>
/// The ERP log module numbers (dbo.Log ModuleNo) budget changes are written under. Forecasts are
/// kept under the budget module too, so a budget's record history lists them.
/// </summary>
internal static class GeneralOperationKinds
{
    internal const int Budget = 34;
    internal const int SaveForecast = Budget;
}
