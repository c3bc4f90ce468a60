namespace Allevik.Platform.Application;

/// <summary>
/// A plain invoice line (Fatura kalemi) filled field by field: unit and its sequence and factor,
/// quantity, price, VAT rate and exemption code, four discounts, the withholding code, the job
/// and its line, and the payment code.
/// </summary>
public sealed class FaturaKalemiBasit
{
    public int MalzemeId { get; set; }
    public string? Brm { get; set; }
    public int BrmSira { get; set; }
    public decimal Carpan { get; set; }
    public decimal Miktar { get; set; }
    public decimal Fiyat { get; set; }
    public decimal KdvOrani { get; set; }
    public string? KdvMuafiyetKodu { get; set; }
    public string? SatirAciklama { get; set; }
    public string? DepoKodu { get; set; }
    public decimal Isk1 { get; set; }
    public decimal Isk2 { get; set; }
    public decimal Isk3 { get; set; }
    public decimal Isk4 { get; set; }
    public string? TevfikatKodu { get; set; }
    public int IsTanimId { get; set; }
    public int IsTanimKalemDetayId { get; set; }
    public int OdemeId { get; set; }
}
