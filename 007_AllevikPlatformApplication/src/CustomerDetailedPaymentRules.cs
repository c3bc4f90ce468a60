namespace Allevik.Platform.Application;

/// <summary>
/// The detailed customer payment report (Detaylı Ödenecekler, 4-3-24): one row per open credit
/// item of the customer, with its due date, open amount and the days it is overdue.
/// </summary>
public static class CustomerDetailedPaymentRules
{
    public static readonly ReportDataColumn[] Columns =
    [
        new("CariKodu", "string"), new("CariAdi", "string"), new("Tarih", "dateTime"), new("Vade", "dateTime"), new("No", "string"),
        new("BelgeNo", "string"), new("Aciklama", "string"), new("DovizTuru", "string"), new("Tutar", "decimal"), new("DovizTutar", "decimal"),
        new("AcikTutar", "decimal"), new("GecenGun", "int"), new("Rapor Filtresi", "string"),
    ];
}
