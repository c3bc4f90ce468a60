namespace Allevik.Platform.Application;

using System.Linq;

/// <summary>
/// Ödeme planının koda göre bir satırı: ödeme kodu, vade tarihi ve tutarlar.
/// </summary>
public sealed record InvoicePaymentPlanEntry(int PaymentId, DateTime Due, decimal Total, decimal ForeignTotal);

/// <summary>
/// Ödeme planının ortak tarih ve dağıtım kuralları.
/// </summary>
public static class InvoicePaymentPlanning
{
    /// <summary>Ödeme kodundan vade tarihi: sabit tarih veya fatura tarihine gün eklenir. retainTime saati korur.</summary>
    public static DateTime Due(InvoicePaymentTerm term, DateTime date, bool retainTime = false)
    {
        // A fixed date wins even when Days is also set. Days is required only without a fixed
        // date. Unless retainTime is set, the time of day is dropped before adding days.
        return term.FixedDate ?? (retainTime ? date : date.Date).AddDays(term.Days ?? throw new ArgumentException("Ödeme kodunun vade günü bulunamadı."));
    }

    /// <summary>Planın ağırlıklı ortalama vadesi; toplam sıfırsa fatura tarihi.</summary>
    public static DateTime Average(DateTime date, IReadOnlyList<InvoicePaymentPlanLine> lines, IReadOnlyDictionary<int, InvoicePaymentTerm> terms)
    {
        var total = 0.0;
        var days = 0.0;
        foreach (var line in lines)
        {
            var amount = (double)line.Total;
            total += amount;
            // PaymentId 0 counts as due on the invoice day with zero days of weight. Any other id
            // must exist in terms. For example, 100 at 30 days plus 300 at 0 days gives 3000 / 400
            // = 7.5 days.
            days += ((line.PaymentId == 0 ? date.Date : Due(terms[line.PaymentId], date)) - date.Date).TotalDays * amount;
        }
        // Totals that are all zero, or that cancel to zero, return the invoice date with its time
        // kept.
        if (total == 0)
        {
            return date;
        }
        // AddDays throws ArgumentOutOfRangeException, which is an ArgumentException, past the
        // DateTime range.
        try { return date.Date.AddDays(days / total); }
        catch (ArgumentException) { throw new ArgumentException("Ödeme planının ortalama vadesi tarih sınırını aşıyor."); }
    }

    /// <summary>Kalemleri koda göre gruplar ve şarta uygun vadeyi her grup için bir kez hesaplar.</summary>
    public static InvoicePaymentPlanEntry[] Split(DateTime date, IReadOnlyList<InvoicePaymentPlanLine> lines, IReadOnlyDictionary<int, InvoicePaymentTerm> terms)
    {
        // Total and ForeignTotal get the same sum. Groups keep the order in which their ids first
        // appear.
        return lines.GroupBy(l => l.PaymentId)
            .Select(g => new InvoicePaymentPlanEntry(g.Key, g.Key == 0 ? date : Due(terms[g.Key], date, true), g.Sum(l => l.Total), g.Sum(l => l.Total)))
            .ToArray();
    }

    /// <summary>
    /// Saati korunan vadelerle planın ağırlıklı ortalama vadesi, gün olarak; toplam sıfırsa
    /// fatura günü.
    /// </summary>
    public static DateTime DispatchAverage(DateTime date, IReadOnlyList<InvoicePaymentPlanLine> lines, IReadOnlyDictionary<int, InvoicePaymentTerm> terms)
    {
        var total = decimal.Zero;
        var weightedDays = decimal.Zero;
        foreach (var line in lines)
        {
            var due = line.PaymentId == 0 ? date : Due(terms[line.PaymentId], date, true);
            total += line.Total;
            // The due time is kept, but the invoice day is taken from midnight, so a due time adds
            // a fraction of a day. The result's time is dropped below.
            weightedDays += (decimal)(due - date.Date).TotalDays * line.Total;
        }

        if (total == decimal.Zero)
        {
            return date.Date;
        }

        // Ortalama tarih sınırını aşarsa fatura gününe dönülür.
        try { return date.Date.AddDays((double)(weightedDays / total)).Date; }
        catch (ArgumentOutOfRangeException) { return date.Date; }
    }
}
