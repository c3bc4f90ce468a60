using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The free production screen (SerbestUretimler): kind 10 enters the product from production,
/// kind 11 consumes its lines for a work order's product.
/// </summary>
internal static class FreeProductions
{
    internal static readonly ProductionField[] Header =
    [
        new("No", "No", "text"), new("Tarih", "Tarih", "date"), new("BolumKodu", "Şb / Bölüm", "text"), new("IsEmriId", "İş Emri", "integer"),
        new("Miktar", "Miktar", "decimal"), new("Brm", "Birim", "text"), new("BrmSira", "Birim Sıra", "integer"), new("BrmCarpani", "Birim Çarpanı", "decimal"),
        new("MakineId", "Makine", "integer"), new("UretimiYapanSorumlu", "Üretimi Yapan Sorumlu", "text"),
        new("UretimiYapanYardimci1", "Yardımcı 1", "text"), new("UretimiYapanYardimci2", "Yardımcı 2", "text"), new("Aciklama", "Açıklama", "text")
    ];

    internal static readonly ProductionField[] Lines =
    [
        new("MalzemeId", "Malzeme", "integer"), new("Miktar", "Miktar", "decimal"), new("Brm", "Birim", "text"), new("BrmSira", "Birim Sıra", "integer"),
        new("BrmCarpani", "Birim Çarpanı", "decimal"), new("AmbarId", "Ambar", "integer"), new("LotId", "Lot", "integer"), new("Aciklama", "Açıklama", "text")
    ];

    /// <summary>
    /// Any other kind is an ArgumentException.
    /// </summary>
    internal static string Title(int kind) => kind switch
    {
        10 => "Serbest Üretimden Giriş Fişi",
        11 => "Serbest Üretim Sarf Fişi",
        _ => throw new ArgumentException("Serbest üretim türü geçersiz.")
    };

    /// <summary>
    /// The material voucher a kind writes: 26 production entry, 25 consumption.
    /// </summary>
    internal static int Voucher(int kind) => kind switch
    {
        10 => 26,
        11 => 25,
        _ => throw new ArgumentException("Serbest üretim türü geçersiz.")
    };
}

/// <summary>
/// Production document states (Durumu) as the desktop ERP names them.
/// </summary>
internal static class ProductionDocuments
{
    internal static string Status(int state) => Allevik.Platform.Application.TreeWorkOrderRules.Status(state);
}
