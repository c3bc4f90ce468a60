namespace Allevik.Platform.Application;

/// <summary>
/// Lantek iş emriyle gelen ağırlık, sac, işçilik, hurda, fason ve bükme maliyet girdileri.
/// </summary>
public sealed record LantekCostInput(
    decimal Weight,
    decimal UserWeight,
    decimal Sheets,
    decimal SheetPrice,
    decimal WorkQuantity,
    decimal WorkPrice,
    decimal ScrapQuantity,
    decimal ScrapPrice,
    decimal Subcontract,
    decimal Bending,
    bool PerSheet = false);
