namespace Allevik.Platform.Application;

/// <summary>
/// The production screen of a product tree (Uretimler with UrunAgaci=1): the header fields the
/// user enters; the tree, material, warehouse and totals are set by the store.
/// </summary>
public static class ProductTreeProduction
{
    public static readonly ProductionField[] Header =
    [
        new("No", "No", "text"), new("Tarih", "Tarih", "date"), new("BolumKodu", "Şb / Bölüm", "text"), new("Durumu", "İşlem Durumu", "integer"),
        new("PartiNo", "Parti No", "text"), new("Miktar", "Miktar", "decimal"), new("Brm", "Birim", "text"), new("BrmSira", "Birim Sıra", "integer"),
        new("BrmCarpani", "Birim Çarpanı", "decimal"), new("Aciklama", "Açıklama", "text")
    ];
}
