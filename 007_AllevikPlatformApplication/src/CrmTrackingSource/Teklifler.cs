/*
 * Settable properties of Teklifler, as in Siparisler but without CariSubeId or Latide/Longutude:
 * SirketKodu, No, optional Tarih, CariId, PlasiyerId and GenelToplam, Aciklama, KonumLat,
 * KonumLan.
 */
namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class Teklifler
{
    public string SirketKodu { get; set; }
    public string No { get; set; }
    public DateTime? Tarih { get; set; }
    public int? CariId { get; set; }
    public int? PlasiyerId { get; set; }
    public decimal? GenelToplam { get; set; }
    public string Aciklama { get; set; }
    public string KonumLat { get; set; }
    public string KonumLan { get; set; }
}
