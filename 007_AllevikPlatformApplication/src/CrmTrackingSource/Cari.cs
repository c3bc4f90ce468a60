/*
 * Settable properties of Cari: an int CariId, codes, Adi, an optional PlasiyerId, nullable decimal
 * KonumLatitude/KonumLongitude and the strings Latide and Longutude.
 */
namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class Cari
{
    public int CariId { get; set; }
    public string SirketKodu { get; set; }
    public string Kodu { get; set; }
    public string Adi { get; set; }
    public int? PlasiyerId { get; set; }
    public decimal? KonumLatitude { get; set; }
    public decimal? KonumLongitude { get; set; }
    public string Latide { get; set; }
    public string Longutude { get; set; }
}
