/*
 * Settable properties of CrmGorusmeAksiyon: optional Tarih, CrmGorusmeId and CariId, the texts
 * AksiyonTipi and Aciklama, and the strings KonumLat and KonumLan.
 */
namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class CrmGorusmeAksiyon
{
    public DateTime? Tarih { get; set; }
    public int? CrmGorusmeId { get; set; }
    public int? CariId { get; set; }
    public string AksiyonTipi { get; set; }
    public string Aciklama { get; set; }
    public string KonumLat { get; set; }
    public string KonumLan { get; set; }
}
