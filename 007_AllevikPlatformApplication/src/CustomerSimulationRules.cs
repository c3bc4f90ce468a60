/*
 * Runs a simulation that compares payments with open account rows. It parses each payment amount
 * and sums the amounts together with their amounts weighted by days from today. It then walks the
 * rows in order and, if asked, spreads the payment total across them. From the included rows it
 * builds a weighted average number of days. Both averages are turned into dates counted from
 * today, and the gap between those dates chooses a message worded for either a collection or a
 * payment. Any invalid input throws CardRuleException with status 400.
 */
using System.Globalization;
using Allevik.Platform.Contracts;
namespace Allevik.Platform.Application;

public static class CustomerSimulationRules
{
    /// <summary>
    /// Parses with the invariant culture and accepts a sign, a decimal point and an exponent, so
    /// "1.5e2" gives 150. Thousands separators and surrounding spaces fail and throw.
    /// </summary>
    static double Amount(string text) => decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var value) ? (double)value : throw new CardRuleException("Simülasyon tutarı geçersiz.", 400, null);

    /// <summary>
    /// Turns an out-of-range error from ErpDateArithmetic.AddDays into a 400 rule error.
    /// </summary>
    static DateTime FrameworkAddDays(DateTime basis, double days)
    {
        try { return ErpDateArithmetic.AddDays(basis, days); }
        catch (ArgumentOutOfRangeException) { throw new CardRuleException("Simülasyon vadesi tarih aralığını aşıyor.", 400, null); }
    }

    public static CustomerSimulationResult Calculate(CustomerSimulationRequest input)
    {
        if (input.Rows is null || input.Payments is null || input.Rows.Length > 50000 || input.Payments.Length > 10000 || input.Rows.Any(r => r is null) || input.Payments.Any(p => p is null)) throw new CardRuleException("Simülasyon listesi geçersiz.", 400, null);
        // Works on a copy of the rows, so the request array is left unchanged. Today is cut to
        // midnight so whole-day differences come out even.
        var rows = input.Rows.ToArray(); var today = input.Today.Date; var amount = 0d; var weighted = 0d;
        // Example: 100 due in 10 days and 300 due in 30 days give an amount of 400 and a weighted
        // total of 10000, so the average is 25 days.
        foreach (var p in input.Payments) { var value = Amount(p.Amount); if (value <= 0) throw new CardRuleException("Tahsilat/ödeme tutarı sıfırdan büyük olmalıdır.", 400, null); amount += value; weighted += value * (p.DueDate.Date - today).Days; }
        var remaining = amount; var open = 0d; var openWeighted = 0d;
        for (var i = 0; i < rows.Length; i++)
        {
            var current = rows[i]; var originalOpen = Amount(current.OpenAmount); var closing = Amount(current.ClosingAmount);
            // A non-finite SpecialDays value is rejected even when the row has no Date. The due
            // date is only replaced when Date is present.
            if (current.SpecialDays is { } days) { if (!double.IsFinite(days)) throw new CardRuleException("Özel vade geçersiz.", 400, null); if (current.Date is { } basis) current = current with { DueDate = FrameworkAddDays(basis, days) }; }
            // Fills rows greedily in row order. With 150 remaining and open amounts of 100 and 80,
            // the rows close 100 and then 50, and every later row is closed at 0 and excluded.
            if (input.Allocate) { closing = remaining > 0 ? Math.Min(remaining, originalOpen) : 0; current = current with { Included = remaining > 0, ClosingAmount = closing.ToString("R", CultureInfo.InvariantCulture) }; remaining -= closing; }
            // A row with no due date counts as today, which is 0 days.
            if (current.Included) { var value = closing > 0 ? closing : originalOpen; open += value; openWeighted += value * ((current.DueDate ?? today) - today).Days; }
            // Days is set on every row, whether or not it is included.
            rows[i] = current with { Days = ((current.DueDate ?? today) - today).Days };
        }
        // Each average stays null when its total is zero, so there is no division by zero.
        double? due = open == 0 ? null : openWeighted / open, billDue = amount == 0 ? null : weighted / amount;
        var dueDate = due is null ? null : (DateTime?)FrameworkAddDays(today, due.Value);
        var maturityDate = billDue is null ? null : (DateTime?)FrameworkAddDays(today, billDue.Value);
        var differenceDays = dueDate is null || maturityDate is null ? null : (double?)(dueDate.Value - maturityDate.Value).TotalDays;
        // A positive difference means the payments fall earlier than the open items. A difference
        // below -7 days picks the stronger lateness warning.
        var message = differenceDays is null ? "Vade farkı için seçili açık hesap ve tahsilat/ödeme gerekli." : differenceDays > 0 ? (input.Collection ? "Erken Alınmıştır." : "Erken Ödeme Vade Fatura Vadesinden Daha Erken Kontrol Ediniz.") : differenceDays < -7 ? (input.Collection ? "Gecikmiş Alınmıştır. Dikkat Kabul Edilemez! Yönetici İle Görüşünüz!" : "Gecikmiş Ödeme. Karşı Firma Ödeme Vadesinde Sorun Çıkarabilir!") : (input.Collection ? "Gecikmiş Alınmıştır." : "Gecikmiş Ödeme.");
        return new(rows, open, amount, due, billDue, dueDate, maturityDate, differenceDays, message);
    }
}
