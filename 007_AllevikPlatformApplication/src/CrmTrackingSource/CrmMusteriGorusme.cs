/*
 * Settable properties of CrmMusteriGorusme: an int Id, two optional DateTime values (Tarih,
 * GorusZamani), optional CariId and PlasiyerId beside CariKodu and CariAdi, the texts Konu and
 * Aciklamalar, an optional SiparisTutari, and the strings KonumLat and KonumLan.
 */
namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class CrmMusteriGorusme
{
    public int Id { get; set; }
    public DateTime? Tarih { get; set; }
    public DateTime? GorusZamani { get; set; }
    public int? CariId { get; set; }
    public string CariKodu { get; set; }
    public string CariAdi { get; set; }
    public int? PlasiyerId { get; set; }
    public string Konu { get; set; }
    public string Aciklamalar { get; set; }
    public decimal? SiparisTutari { get; set; }
    public string KonumLat { get; set; }
    public string KonumLan { get; set; }
}
