/*
 * Settable properties of Plasiyer: an int PlasiyerId and the strings SirketKodu, Kodu, Adi and
 * EslemeKodu.
 */
namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class Plasiyer
{
    public int PlasiyerId { get; set; }
    public string SirketKodu { get; set; }
    public string Kodu { get; set; }
    public string Adi { get; set; }
    public string EslemeKodu { get; set; }
}
