/*
 * Splits an expense across lines by gross and gives each line a per-unit price, with every result
 * rounded to five decimals.
 */
namespace Allevik.Platform.Application;

public sealed record WarehouseCostShare(int Id, decimal Net, decimal Price);

// Depo maliyet yayılımının saf çekirdeği (DB/SP/VisionPlus-bağımsız).
// Gider, giriş satırlarına brüt tutarla ORANTILI dağılır; miktara DEĞİL.
public static class WarehouseCostRules
{
    public static WarehouseCostShare[] Allocate(decimal expense, IReadOnlyList<WarehouseCostLine> lines)
    {
        if (lines.Count == 0)
            throw new ArgumentException("Transfer fişlerinde giriş (alt) satır bulunamadı.");
        // Requiring every gross to be positive keeps totalGross above zero for the later division.
        if (lines.Any(l => !l.Gross.HasValue || l.Gross.Value <= 0))
            throw new ArgumentException("Brüt tutarı atanmamış giriş satırı var; önce maliyetlendirme yapılmalı.");

        var totalGross = lines.Sum(l => l.Gross!.Value);
        decimal distributed = 0;
        var shares = new WarehouseCostShare[lines.Count];

        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            // son satır kalanı alır
            var share = i != lines.Count - 1
                ? expense * l.Gross!.Value / totalGross
                : expense - distributed;
            // Rounding before adding to distributed lets the last share soak up the drift, so 100
            // over gross 1 and 2 gives 33.33333 then 66.66667.
            share = Round(share);
            distributed += share;

            // Falls back to Quantity, then 0, and a zero base gives price 0.
            var baseQuantity = l.BaseQuantity ?? l.Quantity ?? 0;
            var newPrice = baseQuantity == 0 ? 0 : Round(share / baseQuantity);
            shares[i] = new WarehouseCostShare(l.Id, share, newPrice);
        }
        return shares;
    }

    private static decimal Round(decimal value) => Math.Round(value, 5, MidpointRounding.AwayFromZero);
}
