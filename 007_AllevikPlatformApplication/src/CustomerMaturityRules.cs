/*
 * Computes an amount-weighted average due date for customer lines relative to a base date, plus
 * optional interest from a monthly rate. Calculate parses each amount, sums the totals and the
 * amount-times-days products, then derives the average days, the average date and the interest.
 */
using System.Globalization;

namespace Allevik.Platform.Application;

public sealed record CustomerMaturityRequest(DateTime BaseDate, CustomerMaturityLine[]? Lines);

public sealed record CustomerMaturityResult(double Total, double? AverageDays, DateTime? AverageDate, double? Interest);

public static class CustomerMaturityRules
{
    public static CustomerMaturityResult Calculate(CustomerMaturityRequest request, decimal? monthlyRate = null)
    {
        if (request.Lines is null || request.Lines.Length > 10_000) throw new CardRuleException("Vade listesi geçersiz.", 400);
        double total = 0, weighted = 0;
        foreach (var line in request.Lines)
        {
            // Only a sign and a decimal point are accepted, so "1,000" fails.
            if (line is null || !decimal.TryParse(line.Amount, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rawAmount)) throw new CardRuleException("Tutar hatalı.", 400);
            var amount = Convert.ToDouble(rawAmount); total += amount; weighted += amount * (line.DueDate.Date - request.BaseDate.Date).TotalDays;
        }
        // An empty list, or amounts that cancel out, return only the total, which avoids dividing
        // by zero.
        if (total == 0) return new(total, null, null, null);
        var days = weighted / total;
        if (!double.IsFinite(days)) throw new CardRuleException("Ortalama vade hesaplanamadı.", 400);
        DateTime averageDate;
        try { averageDate = ErpDateArithmetic.AddDays(request.BaseDate.Date, days); }
        catch (ArgumentOutOfRangeException) { throw new CardRuleException("Ortalama vade desteklenen tarih aralığını aşıyor.", 400); }
        // For example, a total of 1000, 30 days and a rate of 2 give 1000/100*(1*2) = 20.
        return new(total, days, averageDate, monthlyRate is > 0 ? total / 100.0 * (days / 30.0 * Convert.ToDouble(monthlyRate.Value)) : null);
    }
}
