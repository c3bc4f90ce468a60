namespace Allevik.Platform.Application;

/// <summary>
/// One material line of a recipe: quantity in the line unit, the unit's factor to the base unit,
/// unit price and waste quantity, and the weights and volume of one line unit.
/// </summary>
public sealed record RecipeMaterialAmount(decimal Quantity, decimal Factor, decimal Price, decimal Waste, decimal GrossKg, decimal NetKg, decimal Volume);

/// <summary>
/// Surcharge percentages laid on the material cost.
/// </summary>
public sealed record RecipeChargeRates(decimal Labor, decimal Energy, decimal Overhead, decimal Depreciation, decimal Profit, decimal Other);

public sealed record RecipeTotals(decimal Material, decimal Charges, decimal Expenses, decimal Total, decimal Unit, decimal GrossWeight, decimal NetWeight, decimal Volume);

public static class ProductionRecipeMath
{
    /// <summary>
    /// Material cost is quantity × price (waste included), converted by rate when the prices are in
    /// foreign currency. Each charge rate is a percentage of the material cost; the fixed expenses
    /// are added as they are. The unit cost divides the total by the output quantity times its
    /// factor and the batch count; a zero divisor gives 0. Weights and volume sum quantity times
    /// the unit's figure.
    /// </summary>
    public static RecipeTotals Calculate(bool currency, decimal rate, decimal outputFactor, RecipeMaterialAmount[] lines, RecipeChargeRates rates,
        decimal labor, decimal energy, decimal overhead, decimal batches, decimal outputQuantity, decimal transport, decimal other)
    {
        decimal material = lines.Sum(l => (l.Quantity + l.Waste) * l.Price) * (currency ? rate : 1m);
        decimal charges = material * (rates.Labor + rates.Energy + rates.Overhead + rates.Depreciation + rates.Profit + rates.Other) / 100m;
        decimal expenses = labor + energy + overhead + transport + other;
        decimal total = material + charges + expenses;
        decimal divisor = outputQuantity * outputFactor * batches;
        return new RecipeTotals(material, charges, expenses, total, divisor == 0 ? 0 : total / divisor,
            lines.Sum(l => l.Quantity * l.GrossKg), lines.Sum(l => l.Quantity * l.NetKg), lines.Sum(l => l.Quantity * l.Volume));
    }
}
