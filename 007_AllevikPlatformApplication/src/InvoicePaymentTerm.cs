namespace Allevik.Platform.Application;

/// <summary>
/// Bir ödeme koduna bağlı vade tanımı: sabit bir tarih ya da fatura tarihinden sonraki
/// gün sayısı.
/// </summary>
public sealed record InvoicePaymentTerm(int Id, int? Days, DateTime? FixedDate)
{
    /// <summary>Vade tarihi: sabit tarih ya da fatura tarihinden sonraki gün sayısı olarak hesaplanır.</summary>
    public DateTime Due(DateTime invoiceDate)
    {
        // Id must be positive and one of Days or FixedDate must be set. Days must lie within
        // ±36500.
        if (Id <= 0 || (FixedDate is null && Days is null) ||
            Days is < -36500 or > 36500)
        {
            throw new ArgumentException("Ödeme kodunun vade tanımı geçersiz.");
        }

        // Days is non-null here because the check above requires it when FixedDate is null.
        var due = FixedDate ?? invoiceDate.Date.AddDays(Days!.Value);
        // Only a lower year bound is enforced.
        if (due.Year < 1900)
        {
            throw new ArgumentException("Ödeme kodunun vade tarihi geçersiz.");
        }

        return due;
    }
}
