/*
 * Settable properties of MerchZiyaret: SirketKodu, an optional BaslangicTarihi, an optional
 * MerchPlasiyerId with PlasiyerKodu and PlasiyerAdi, an optional CariId with its code, name and
 * CariSevkAdresiKodu, and the texts Durum and PlasiyerNotu.
 */
namespace Allevik.Platform.Application.CrmTrackingSource;

public sealed class MerchZiyaret
{
    public string SirketKodu { get; set; }
    public DateTime? BaslangicTarihi { get; set; }
    public int? MerchPlasiyerId { get; set; }
    public string PlasiyerKodu { get; set; }
    public string PlasiyerAdi { get; set; }
    public int? CariId { get; set; }
    public string CariKodu { get; set; }
    public string CariAdi { get; set; }
    public string CariSevkAdresiKodu { get; set; }
    public string Durum { get; set; }
    public string PlasiyerNotu { get; set; }
    /// <summary>
    /// Each of these five decimals is nullable on its own, so a Baslangic pair, a Bitis pair or
    /// MesafeSapmaMetre may be missing while the others are set.
    /// </summary>
    public decimal? BaslangicEnlem { get; set; }
    public decimal? BaslangicBoylam { get; set; }
    public decimal? BitisEnlem { get; set; }
    public decimal? BitisBoylam { get; set; }
    public decimal? MesafeSapmaMetre { get; set; }
}
