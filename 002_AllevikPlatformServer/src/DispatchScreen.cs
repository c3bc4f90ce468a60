/*
 * Defines the column layouts for the sales and purchase dispatch lists and for the dispatch line
 * grid. Get and Detail first validate the kind, then build a ScreenDefinition whose id carries
 * that kind. Both kinds share the same static column arrays, and only the list title changes with
 * the kind.
 */
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Server;

/// <summary>
/// The dispatch list screens (sales "2-2-2", purchases "3-2-2") and their detail grid. A column's
/// SourceField is a MalzemeFisleri column or one of the list reader's own expressions (customer,
/// lookups, billing state); the detail's are BelgeDetaylari columns.
/// </summary>
internal static class DispatchScreen
{
    /// <summary>
    /// Each entry passes, in order, a key, a caption, a width and its SourceField, then a data type
    /// where one is given; key and SourceField are identical throughout. The first-material and
    /// upload columns are filterable but not sortable. YuklemeTarihi sets only Sortable: false, and
    /// entries without DefaultVisible: false take the ScreenColumn default.
    /// </summary>
    static readonly ScreenColumn[] List =
    [
        new("Tarih", "Tarih", 100, "Tarih", "date", Filterable: true, Sortable: true), new("No", "No", 110, "No", Filterable: true, Sortable: true),
        new("BelgeNo", "Belge No", 110, "BelgeNo", Filterable: true, Sortable: true), new("TurAdi", "Türü", 150, "TurAdi", Filterable: true, Sortable: true),
        new("CariKodu", "Cari Kodu", 110, "CariKodu", Filterable: true, Sortable: true), new("CariAdi", "Cari Adı", 220, "CariAdi", Filterable: true, Sortable: true),
        new("ResmiCariAdi", "Resmi Cari Adı", 220, "ResmiCariAdi", Filterable: true, Sortable: true, DefaultVisible: false),
        new("CariGrupAdi", "Cari Grubu", 140, "CariGrupAdi", Filterable: true, Sortable: true, DefaultVisible: false),
        new("Aciklama", "Açıklama", 220, "Aciklama", Filterable: true, Sortable: true), new("DurumuYazi", "Durumu", 100, "DurumuYazi", Filterable: true, Sortable: true),
        new("FaturalanmaDurumu", "Faturalanma", 130, "FaturalanmaDurumu", Filterable: true, Sortable: true),
        new("FaturaNo", "Fatura No", 110, "FaturaNo", Filterable: true, Sortable: true, DefaultVisible: false),
        new("Bolum", "Bölüm", 120, "Bolum", Filterable: true, Sortable: true, DefaultVisible: false), new("Sube", "Şube", 120, "Sube", Filterable: true, Sortable: true, DefaultVisible: false),
        new("PlasiyerAdi", "Plasiyer", 140, "PlasiyerAdi", Filterable: true, Sortable: true, DefaultVisible: false),
        new("AmbarKodu", "Ambar Kodu", 90, "AmbarKodu", Filterable: true, Sortable: true, DefaultVisible: false), new("AmbarAdi", "Ambar", 140, "AmbarAdi", Filterable: true, Sortable: true),
        new("IlkMalzemeKodu", "İlk Malzeme Kodu", 130, "IlkMalzemeKodu", Filterable: true, Sortable: false, DefaultVisible: false),
        new("IlkMalzemeAdi", "İlk Malzeme Adı", 180, "IlkMalzemeAdi", Filterable: true, Sortable: false, DefaultVisible: false),
        new("Brut", "Brüt", 110, "Brut", "number", Filterable: true, Sortable: true), new("Isk", "İskonto", 110, "Isk", "number", Filterable: true, Sortable: true),
        new("Net", "Net", 110, "Net", "number", Filterable: true, Sortable: true), new("Kdv", "KDV", 110, "Kdv", "number", Filterable: true, Sortable: true),
        new("GenelToplam", "Genel Toplam", 120, "GenelToplam", "number", Filterable: true, Sortable: true),
        new("DovizTuruYazi", "Döviz", 70, "DovizTuruYazi", Filterable: true, Sortable: true),
        new("DovizGenelToplam", "Döviz Toplam", 120, "DovizGenelToplam", "number", Filterable: true, Sortable: true, DefaultVisible: false),
        new("Yazdirildi", "Yazdırıldı", 90, "Yazdirildi", "boolean", Filterable: true, Sortable: true, DefaultVisible: false),
        new("YuklendiDurumu", "Yükleme", 100, "YuklendiDurumu", Filterable: true, Sortable: false, DefaultVisible: false),
        new("YukleyenAdiSoyadi", "Yükleyen", 140, "YukleyenAdiSoyadi", Filterable: true, Sortable: false, DefaultVisible: false),
        new("YuklemeTarihi", "Yükleme Tarihi", 120, "YuklemeTarihi", "date", Sortable: false, DefaultVisible: false),
        new("IthalatNo", "İthalat No", 110, "IthalatNo", Filterable: true, Sortable: true, DefaultVisible: false),
        new("IhracatNo", "İhracat No", 110, "IhracatNo", Filterable: true, Sortable: true, DefaultVisible: false)
    ];

    /// <summary>
    /// The detail columns set no Filterable, Sortable or DefaultVisible, so they use the
    /// ScreenColumn defaults.
    /// </summary>
    static readonly ScreenColumn[] Lines =
    [
        new("MalzemeKodu", "Malzeme Kodu", 120, "MalzemeKodu"), new("MalzemeAdi", "Malzeme Adı", 220, "MalzemeAdi"),
        new("Miktar", "Miktar", 90, "Miktar", "number"), new("Brm", "Birim", 70, "Brm"), new("BrmFiyati", "Birim Fiyatı", 110, "BrmFiyati", "number"),
        new("KdvOran", "KDV %", 70, "KdvOran", "number"), new("Net", "Net", 110, "Net", "number"), new("Kdv", "KDV", 110, "Kdv", "number"),
        new("GenelTutar", "Tutar", 120, "GenelTutar", "number"), new("Aciklama", "Açıklama", 200, "Aciklama")
    ];

    /// <summary>
    /// Kind validates the argument before any definition is built, so an invalid kind throws
    /// ArgumentException. "sales" gives id "irsaliyeler-sales" titled Satış İrsaliyeleri, and
    /// "purchases" gives "irsaliyeler-purchases" titled Alım İrsaliyeleri.
    /// </summary>
    internal static ScreenDefinition Get(string kind) => new("irsaliyeler-" + Kind(kind), Kind(kind) == "sales" ? "Satış İrsaliyeleri" : "Alım İrsaliyeleri", List);

    /// <summary>
    /// The title is fixed, so the kind appears only in the id, e.g. "irsaliye-kalemleri-purchases".
    /// </summary>
    internal static ScreenDefinition Detail(string kind) => new("irsaliye-kalemleri-" + Kind(kind), "İrsaliye Kalemleri", Lines);

    /// <summary>
    /// The match is exact and case-sensitive, so "Sales", an empty string or null all throw.
    /// </summary>
    static string Kind(string kind) => kind is "sales" or "purchases" ? kind : throw new ArgumentException("İrsaliye türü geçersiz.");
}
