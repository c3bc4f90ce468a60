/*
 * Does the arithmetic for station pump counters and stock movements, treating any missing reading
 * as zero. Also provides a guard that rejects a movement with no quantity or an invalid direction.
 */
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;

public sealed record StationPumpCounter(decimal Opening, decimal Closing, decimal Difference);
public sealed record StationPumpMovementSummary(decimal RetailLitres, decimal OtherInput, decimal OtherOutput, decimal Closing);
public static class StationPumpRules
{
    public static StationPumpCounter Counter(decimal? beforeOther, decimal? beforeRetail, decimal? throughOther, decimal? throughRetail)
    {
        // Opening and closing each add the other and retail counters, so a null reading
        // contributes zero rather than failing.
        var opening = (beforeOther ?? 0) + (beforeRetail ?? 0);
        var closing = (throughOther ?? 0) + (throughRetail ?? 0);
        return new StationPumpCounter(opening, closing, closing - opening);
    }

    public static StationPumpMovementSummary Movements(decimal? retail, decimal? input, decimal? output)
    {
        var (retailLitres, otherInput, otherOutput) = (retail ?? 0, input ?? 0, output ?? 0);
        // Closing is output minus input plus retail: retail 100, input 20 and output 5 give 85.
        return new StationPumpMovementSummary(retailLitres, otherInput, otherOutput, otherOutput - otherInput + retailLitres);
    }

    public static void DemandMovement(decimal quantity, int direction)
    {
        // A zero quantity is rejected with status 400; negative quantities pass this check.
        if (quantity == 0) throw new CardRuleException("Miktar Girilmemiş!", 400, null);
        // Only -1 or 1 are accepted as directions.
        if (direction is not (-1 or 1)) throw new ArgumentException("Hareket yönü geçersiz.");
    }
}
