namespace Allevik.Platform.Application;

/// <summary>A fuel station automation sale row: the fleet it was sold to, the pump's material code, litres and unit price.</summary>
public sealed record StationAutomationRow(string Fleet, string MaterialCode, decimal Quantity, decimal Price);

/// <summary>A station sale matched to the material card (MaterialId) registered for its pump.</summary>
public sealed record StationAutomationSale(int MaterialId, StationAutomationRow Row);

/// <summary>A stock consumption line: material, quantity, unit price and the line's description.</summary>
public sealed record MaterialConsumptionLine(int MaterialId, decimal Quantity, decimal Price, string Description);

public static class StationAutomationRules
{
    /// <summary>
    /// Sales to the station's own transfer fleet ("TRANSFER", any case, surrounding spaces
    /// ignored) move fuel between tanks and are no consumption.
    /// </summary>
    public static bool Transfer(string? fleet) => string.Equals(fleet?.Trim(), "TRANSFER", StringComparison.OrdinalIgnoreCase);
}
