namespace Allevik.Platform.Application;

using System.Globalization;

/// <summary>
/// Fatura planlanan ödemesi: ödemenin planlanıp planlanmadığı, istenen vade tarihi ve gün sayısı.
/// </summary>
public sealed record InvoicePlannedPayment(bool Enabled = false, DateTime? Date = null, int Days = 0)
{
    /// <summary>
    /// Planlanmış ödemede tarihin var ve geçerli aralıkta olduğunu denetler.
    /// </summary>
    public void Validate()
    {
        // The date is checked only when Enabled is set, so a disabled payment may carry any date
        // or none.
        if (Enabled && (Date is not { } due || due.Year is < 1900 or >= 9999))
        {
            throw new ArgumentException("Planlanan ödeme tarihini kontrol edin.");
        }
    }

    /// <summary>Üst bilgideki üç ödeme planı alanından nesne kurulur.</summary>
    public static InvoicePlannedPayment Read(IReadOnlyDictionary<string, object>? header)
    {
        if (header is null)
        {
            return new InvoicePlannedPayment();
        }

        // A missing or null key gives false, no date or 0 days. A date that is not a boxed
        // DateTime reads as null. Values Convert cannot turn into a bool or an int throw.
        return new(
            header.GetValueOrDefault("OdemePlanlandi") is { } enabled &&
            Convert.ToBoolean(enabled, CultureInfo.InvariantCulture),
            header.GetValueOrDefault("OdemePlanlananTarih") as DateTime?,
            header.GetValueOrDefault("OdemeGun") is { } days ? Convert.ToInt32(days, CultureInfo.InvariantCulture) : 0);
    }

    /// <summary>
    /// Planlanan ödemeyi girdiye yazar; planlanmışsa istenen tarih vade tarihi olur.
    /// </summary>
    public InvoiceEditInput Apply(InvoiceEditInput input)
    {
        Validate();
        // Validate above guarantees Date when Enabled. Only its day is used, and Days never
        // affects DueDate.
        return Enabled ? input with { DueDate = Date!.Value.Date, PlannedPayment = this } : input with { PlannedPayment = this };
    }
}
