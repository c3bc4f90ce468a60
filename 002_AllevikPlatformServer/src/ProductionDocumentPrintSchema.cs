using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The fixed columns of the production document print (ProductionDocument / Table1): one row per
/// consumed or produced line of a production (dbo.Uretimler, dbo.UretimDetaylari) with the
/// production's header fields.
/// </summary>
internal static class ProductionDocumentPrintSchema
{
    internal static readonly ReportDataColumn[] Columns =
    [
        new("UretimId", "int"), new("No", "string"), new("Tarih", "dateTime"), new("Durumu", "int"), new("DurumuYazi", "string"),
        new("UrunKodu", "string"), new("UrunAdi", "string"), new("UretimMiktari", "decimal"), new("UretimBrm", "string"),
        new("HammaddeTutari", "decimal"), new("IscilikTutari", "decimal"), new("ToplamTutar", "decimal"), new("BrmMaliyet", "decimal"),
        new("BaslangicTarihi", "dateTime"), new("BitisTarihi", "dateTime"), new("Aciklama", "string"),
        new("MalzemeKodu", "string"), new("MalzemeAdi", "string"), new("Miktar", "decimal"), new("Brm", "string"), new("AmbarKodu", "string"),
        new("BrmFiyati", "decimal"), new("Tutar", "decimal"),
    ];
}
