/*
 * Settable properties of CrmFirsatlar: optional CariHesapId and HedefCiro, the text FırsatKonusu
 * and the strings KonumLat and KonumLan.
 */
namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class CrmFirsatlar
{
    public int? CariHesapId { get; set; }
    public string FırsatKonusu { get; set; }
    public decimal? HedefCiro { get; set; }
    public string KonumLat { get; set; }
    public string KonumLan { get; set; }
}
