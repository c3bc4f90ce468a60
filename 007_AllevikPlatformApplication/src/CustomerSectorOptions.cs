/*
 * Holds the fixed list of customer sector choices as code and Turkish label pairs, built once when
 * the class is first used. Each entry is a CardOption made from a string code and a display label.
 * Codes run from "0" to "37", each used once, 38 entries in all.
 */
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;

public static class CustomerSectorOptions
{
    /// <summary>
    /// Display order differs from code order: codes 25 to 37 sit directly after a related
    /// lower-coded entry, for example "25" after "2" and "32" and "33" after "13", so code the list
    /// by its string codes, not by index.
    /// </summary>
    public static readonly IReadOnlyList<CardOption> All =
    [
        new("0", "Genel"),
        new("1", "Perakende"),
        new("2", "Toptan Ticaret"),
        new("25", "Bölge Distribütörü"),
        new("3", "Üretim / Sanayi"),
        new("26", "Üretim / Gıda"),
        new("27", "Üretim Diğer"),
        new("4", "İnşaat / Yapı"),
        new("5", "Turizm / Otelcilik"),
        new("28", "Turizm Pazarlama"),
        new("6", "Restoran"),
        new("29", "Kafe"),
        new("7", "Gıda / İçecek"),
        new("8", "Tarım"),
        new("30", "Hayvancılık"),
        new("9", "Tekstil / Hazır Giyim"),
        new("10", "Otomotiv Satış"),
        new("31", "Otomotiv Sanayi"),
        new("11", "Lojistik / Taşımacılık"),
        new("12", "Bilişim / Teknoloji"),
        new("13", "Sağlık Medikal"),
        new("32", "Hastane"),
        new("33", "Eczane"),
        new("14", "Eğitim Genel"),
        new("34", "Okul"),
        new("15", "Enerji"),
        new("16", "Mobilya / Dekorasyon"),
        new("17", "Elektrik"),
        new("35", "Elektronik"),
        new("18", "Makine / Ekipman"),
        new("19", "Kimya / Plastik"),
        new("20", "Hizmet"),
        new("21", "Finans"),
        new("36", "Sigorta"),
        new("37", "Banka"),
        new("22", "Kamu"),
        new("23", "Dernek / Vakıf / Kooperatif"),
        new("24", "Diğer")
    ];
}
