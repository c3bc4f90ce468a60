namespace Allevik.Platform.Application;

public static class LoadingOrders
{
    /// <summary>
    /// Cubic metres of a quantity: by the card's unit volume (m³) when it has one, otherwise by the
    /// package's height × width × length in its unit (CM, MM or MT) shared by the factor units it
    /// holds. Example: 10 units, 50 × 40 × 30 CM packages of 6 give 10 × 0.06 / 6 = 0.1.
    /// </summary>
    public static decimal Volume(decimal quantity, decimal volume, decimal height, decimal width, decimal length, string unit, decimal factor)
    {
        if (volume > 0) return quantity * volume;
        var divisor = unit switch { "CM" => 1_000_000m, "MM" => 1_000_000_000m, "MT" => 1m, _ => throw new ArgumentException("Ölçü birimi geçersiz.") };
        return quantity * (height * width * length / divisor) / factor;
    }
}
