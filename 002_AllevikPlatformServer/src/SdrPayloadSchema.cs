/*
 * Holds the field order and kind for each Açılım SDR transfer ItemType. SdrClient.Payload looks up
 * the array for a batch's ItemType and writes one child element per field, in that order, for
 * every row. Row keys not listed here are dropped. An ItemType missing from the table makes the
 * dictionary lookup throw KeyNotFoundException.
 */
namespace Allevik.Platform.Server;

/// <summary>
/// Açılım SDR transfer ItemType'larının alan sırası + kindi (text, decimal, date).
/// Kind, değer eksik olduğunda kullanılacak varsayılanı belirler.
/// </summary>
internal static class SdrPayloadSchema
{
    /// <summary>
    /// Payload compares Kind only with "decimal" and "date". A missing decimal becomes 0m and a
    /// missing date becomes DateTime.MinValue. A field of any other kind (here "text") is left out
    /// of the element entirely.
    /// </summary>
    internal sealed record Field(string Name, string Kind);

    /// <summary>
    /// Array order sets the XML element order. For example, a StokBakiyeTanim_VM row with only
    /// STOK_KODU set yields STOK_KODU and then BAKIYE with 0, skipping the absent text fields
    /// STOK_ISIM, DEPO_KODU and BIRIM.
    /// </summary>
    internal static readonly Dictionary<string, Field[]> Fields = new()
    {
        ["CariTanim_VM"] = [
            new("CARI_KODU", "text"),
            new("CARI_ISIM", "text"),
            new("CARI_IL", "text"),
            new("CARI_ILCE", "text"),
        ],
        ["StokTanim_VM"] = [
            new("STOK_KODU", "text"),
            new("STOK_ISIM", "text"),
            new("BIRIM_1", "text"),
            new("BIRIM_2", "text"),
            new("BIRIM_3", "text"),
            new("KDV_ORAN", "decimal"),
            new("PAY_1", "decimal"),
            new("PAY_2", "decimal"),
            new("PAYDA_1", "decimal"),
            new("PAYDA_2", "decimal"),
        ],
        ["DepoTanim_VM"] = [
            new("DEPO_KODU", "text"),
            new("DEPO_ISIM", "text"),
        ],
        ["PlasiyerTanim_VM"] = [
            new("PLASIYER_KODU", "text"),
            new("PLASIYER_ISIM", "text"),
        ],
        ["StokBakiyeTanim_VM"] = [
            new("STOK_KODU", "text"),
            new("STOK_ISIM", "text"),
            new("DEPO_KODU", "text"),
            new("BIRIM", "text"),
            new("BAKIYE", "decimal"),
        ],
        ["FaturaDetayTanim_VM"] = [
            new("BELGE_NO", "text"),
            new("CARI_KODU", "text"),
            new("TARIH", "date"),
            new("HAREKET_TURU", "text"),
            new("ISLEM_TUR", "text"),
            new("PLASIYER_KODU", "text"),
            new("STOK_KODU", "text"),
            new("BIRIM", "text"),
            new("DEPO_KODU", "text"),
            new("CEVRIM_DEGERI", "decimal"),
            new("MIKTAR", "decimal"),
            new("BRUT_FIYAT", "decimal"),
            new("NET_FIYAT", "decimal"),
            new("ISK1_TUTAR", "decimal"),
            new("ISK2_TUTAR", "decimal"),
            new("ISK3_TUTAR", "decimal"),
            new("ISK4_TUTAR", "decimal"),
            new("ISK5_TUTAR", "decimal"),
            new("ISK6_TUTAR", "decimal"),
            new("ISK1_YUZDE", "decimal"),
            new("ISK2_YUZDE", "decimal"),
            new("ISK3_YUZDE", "decimal"),
            new("ISK4_YUZDE", "decimal"),
            new("ISK5_YUZDE", "decimal"),
            new("ISK6_YUZDE", "decimal"),
            new("KDV_ORAN", "decimal"),
        ],
    };
}
