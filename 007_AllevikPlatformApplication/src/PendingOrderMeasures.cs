/*
 * Accumulates the still-pending part of order lines into totals for net amount, net and gross
 * weight, and volume. For each measure it also counts how many counted lines lacked usable data.
 * Each Add call handles one line, and the totals only grow.
 */
namespace Allevik.Platform.Application;

public sealed class PendingOrderMeasures
{
    public decimal Net { get; private set; }
    public decimal NetKg { get; private set; }
    public decimal GrossKg { get; private set; }
    public decimal VolumeM3 { get; private set; }
    public int Lines { get; private set; }
    public int MissingNet { get; private set; }
    public int MissingNetKg { get; private set; }
    public int MissingGrossKg { get; private set; }
    public int MissingVolume { get; private set; }

    public void Add(decimal main, decimal realized, decimal? net, decimal? netKg,
        decimal? grossKg, decimal? volume, decimal? height, decimal? width,
        decimal? length, string unit, decimal? factor)
    {
        decimal quantity = main - realized;
        // Lines with a non-positive main quantity or nothing left pending are skipped and counted
        // nowhere.
        if (main <= 0 || quantity <= 0) return;
        Lines++;

        // Net is a line total prorated to the pending share: main 10, realized 4 and net 200 give
        // 200 / 10 × 6 = 120. A zero net counts as present, unlike the weights.
        if (net is decimal value) Net += value / main * quantity;
        else MissingNet++;

        if (netKg is > 0) NetKg += quantity * netKg.Value;
        else MissingNetKg++;

        if (grossKg is > 0) GrossKg += quantity * grossKg.Value;
        else MissingGrossKg++;

        bool volumeReady = volume is > 0;
        bool resolvedVolume = height is > 0 && width is > 0 && length is > 0
            && factor is > 0 && unit is "CM" or "MM" or "MT";
        if (volumeReady || resolvedVolume)
            VolumeM3 += LoadingOrders.Volume(quantity, volume.GetValueOrDefault(),
                height.GetValueOrDefault(), width.GetValueOrDefault(), length.GetValueOrDefault(), unit, factor.GetValueOrDefault());
        else
            MissingVolume++;
    }
}
