/*
 * Builds the production costing report template by passing a Turkish title and nine column
 * definitions to the recipe-list template builder.
 */
namespace Allevik.Platform.Server;

internal static class ProductionCostingTemplate
{
    /// <summary>
    /// Each tuple gives a field name, Turkish header and number; the flag is true only for the
    /// quantity and cost columns.
    /// </summary>
    internal static byte[] Bytes() =>
        ProductionRecipeListTemplate.Bytes(
            "Üretim Maliyetlendirme · Masraf Dağılım Raporu",
            new[]
            {
                ("IsemriNo", "İş Emri / Üretim", 110, false),
                ("MalzemeKodu", "Ürün Kodu", 90, false),
                ("MalzemeAdi", "Ürün Adı", 210, false),
                ("Miktar", "Miktar", 80, true),
                ("Brmfiyati", "Hammadde Birim", 100, true),
                ("ToplamAlimFiyati", "Hammadde Toplam", 110, true),
                ("YansiyanMasraf", "Yansıyan Masraf", 100, true),
                ("BirimMasrafi", "Birim Masraf", 90, true),
                ("ToplamBirimMaliyet", "Toplam Birim Maliyet", 110, true),
            });
}
