/*
 * Settles consignment collections against debts and computes price differences and interest. Close
 * replays movements oldest first, paying each credit into queued debts in order, and returns only
 * the selected collection's share.
 */
namespace Allevik.Platform.Application;

public static class ConsignmentDifferenceRules
{
    public static IReadOnlyList<ConsignmentClosure> Close(IEnumerable<ConsignmentMovement> input,
        int selected)
    {
        var ordered = input.OrderBy(m => m.Date).ThenBy(m => m.Id).ToArray();
        var selectedMovement = ordered.SingleOrDefault(m => m.Id == selected)
            ?? throw new ArgumentException("Tahsilat satırı seçiniz.");
        if (selectedMovement.Credit <= 0 || selectedMovement.Turned || selectedMovement.Exempt)
            throw new ArgumentException(
                "Seçili tahsilatın alacağı yok, farkı dönülmüş veya takipten muaf.");
        var debts = new List<(ConsignmentMovement Movement, decimal Remaining)>();
        var rows = new List<ConsignmentClosure>();
        foreach (var movement in ordered)
        {
            if (movement.Turned || movement.Exempt) continue;
            if (movement.Debt > 0 && movement.Type != 29) debts.Add((movement, movement.Debt));
            var left = movement.Credit;
            // Credits pay the oldest open debt first. Example: debts 100 and 50, an earlier credit
            // of 120, then a selected credit of 40. The first debt is already at 0 and is skipped,
            // so the result is one row of 30 against the second debt.
            for (var i = 0; i < debts.Count && left > 0; i++)
            {
                var amount = Math.Min(left, debts[i].Remaining);
                debts[i] = (debts[i].Movement, debts[i].Remaining - amount);
                left -= amount;
                if (movement.Id == selected && amount > 0) rows.Add(new(debts[i].Movement, amount));
            }
            if (movement.Id == selected) break;
        }
        return rows;
    }

    public static (decimal InvoicePrice, decimal UnitDifference, decimal LineDifference, decimal SettledDifference)
        Difference(decimal quantity, decimal lineTotal, decimal currentPrice, decimal closureRate)
    {
        var unitPrice = quantity != 0 ? lineTotal / quantity : 0;
        // Example: quantity 10 and line total 1000 give unit price 100. A current price of 120
        // gives difference 20, line difference 200, and at rate 0.5 a settled difference of 100.
        var unitDifference = unitPrice > currentPrice ? 0 : currentPrice - unitPrice;
        var differenceBase = unitDifference * quantity;
        return (unitPrice, unitDifference, differenceBase, differenceBase * closureRate);
    }

    public static decimal Interest(decimal debt, decimal rate)
    {
        if (debt <= 0 || rate <= 0)
            throw new ArgumentException("Bakiye borç, faiz oranı sıfırdan büyük olmalıdır.");
        // Rate is a percent. Small results can round to zero, for example debt 0.10 at 1% gives
        // 0.00, which the next check rejects.
        var amount = Math.Round(debt * rate / 100, 2);
        if (amount <= 0) throw new ArgumentException("Hesaplanan fiyat farkı sıfırdan büyük olmalıdır.");
        return amount;
    }
}
