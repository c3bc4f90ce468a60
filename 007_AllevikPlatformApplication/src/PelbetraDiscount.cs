/*
 * Converts a line's discount amount into a percentage of its total: 0 unless both are positive, at
 * most 100, and rounded to six places (25 of 200 gives 12.5).
 */
namespace Allevik.Platform.Application;

public static class PelbetraDiscount
{
    public static decimal IskontoOrani(PelbetraFaturaKalem satir)
    {
        if (satir.IskontoTutar <= 0 || satir.Toplam <= 0)
        {
            return 0;
        }

        var rate = satir.IskontoTutar / satir.Toplam * 100;
        if (rate < 0)
        {
            return 0;
        }

        if (rate > 100)
        {
            return 100;
        }

        return Math.Round(rate, 6);
    }
}
