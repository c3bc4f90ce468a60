namespace Allevik.Platform.Application;

/// <summary>
/// Equal-installment loan schedule. Interest is the monthly rate in percent; Tax (BSMV) and Kkdf are
/// percentages charged on each month's interest.
/// </summary>
public static class LoanScheduleRules
{
    public sealed record Payment(int Id, int TaksitNo, DateTime Vade, decimal TaksitTutari, decimal AnaParaTutar, decimal FaizTutari, decimal VergiTutari, string Aciklama);

    public static Payment[] Calculate(DateTime date, decimal amount, decimal interest, decimal tax, decimal kkdf, int count)
    {
        if (amount <= 0 || count is < 1 or > 360 || interest < 0 || tax < 0 || kkdf < 0 || date.Year < 1753 || date.Year > 9000)
            throw new ArgumentException("Kredi tutarı, taksit sayısı, oranlar veya tarih geçersiz.");
        var rate = (double)interest / 100;
        var charge = (double)(tax + kkdf) / 100;
        // The installment is fixed on the rate with taxes, so each month pays interest, its taxes
        // and the rest as principal: 12000 over 12 at 0% gives 1000 a month.
        var effective = rate * (1 + charge);
        var installment = Math.Round(effective == 0 ? amount / count : (decimal)((double)amount * effective / (1 - Math.Pow(1 + effective, -count))), 2);
        var result = new Payment[count]; var remaining = amount;
        for (var i = 0; i < count; i++)
        {
            var interestPart = Math.Round(remaining * (decimal)rate, 2);
            var taxPart = Math.Round(interestPart * (decimal)charge, 2);
            // The last installment takes the remaining principal, so the principal parts add up to the amount.
            var principal = i == count - 1 ? remaining : Math.Min(remaining, installment - interestPart - taxPart);
            remaining -= principal;
            result[i] = new(0, i + 1, date.AddMonths(i + 1), principal + interestPart + taxPart, principal, interestPart, taxPart, $"{i + 1}. Taksit");
        }
        return result;
    }
}
