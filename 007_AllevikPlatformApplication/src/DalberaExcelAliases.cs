/*
 * Holds two fixed lookup tables that map internal field keys to the spreadsheet column header
 * spellings accepted for each field. Transfer covers the full set of document, account, item,
 * quantity and amount fields. Validation is a smaller, separate table whose lists for shared or
 * similar fields differ from Transfer's and are sometimes wider. Both are built once when the type
 * initializes and are exposed only through read-only dictionary interfaces.
 */
namespace Allevik.Platform.Application;

/// <summary>
/// Supplies data only: the class contains no matching logic, so how a header is compared against
/// these spellings depends on the code that reads the dictionaries.
/// </summary>
public static class DalberaExcelAliases
{
    /// <summary>
    /// Keys use the default string comparer, so they are case-sensitive (for example "Brm1" and
    /// "excelBirim" are distinct keys). Several keys share identical or overlapping lists:
    /// fiyatKolonAdi and fiyat are the same, tarih matches tarihExcel, bn and fn repeat spellings
    /// also listed under excelBelgeNo, Brm1 repeats entries of excelBirim, and "Personel Adı"
    /// appears under both sahisYetkiliAdiSoyadi and personelAdi. As a result, one header can
    /// satisfy more than one key. Turkish-letter and plain ASCII forms are listed separately, such
    /// as "Şehir" and "Sehir". Entries ending in "..." list truncated header text exactly as
    /// written.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Transfer =
        new Dictionary<string, string[]>
        {
            ["excelBelgeNo"] = [
            "Belge No", "BelgeNo", "Belge Numarası", "BelgeNumarası",
            "Fiş No", "Fis No", "FişNo", "FisNo",
            "Fatura No", "FaturaNo", "Fatura Numarası", "FaturaNumarası",
            "No", "Numara", "Numarası"
            ],
            ["tarih"] = ["Tarih", "Tarih"],
            ["cariKodu"] = [
            "Cari Hesap Kodu", "CariHesapKodu", "Cari Kodu",
            "Müşteri Kodu", "MusteriKodu"
            ],
            ["cariHesapAciklama"] = [
            "Cari Hesap Açıklama", "CariHesapAciklama", "Cari Hesap Açıklaması", "Cari Açıklama", "Cari Adı",
            "Müşteri Adı"
            ],
            ["vergiNo"] = [
            "Vergi No", "VergiNo", "Vergi Numarası",
            "VergiNumarası", "Vergi Numarasi"
            ],
            ["vergiDairesi"] = ["Vergi Dairesi", "VergiDairesi", "Vergi Daire", "Vergi D."],
            ["tckNo"] = [
            "Tckn", "TckNo", "Tck No", "Tc Kimlik No", "TC Kimlik No",
            "T.C. Kimlik No", "TcNo", "Kimlik No"
            ],
            ["cariSehir"] = ["Cari Şehir", "Cari Sehir", "Cari İl", "Cari Il", "Şehir", "Sehir", "İl", "Il"],
            ["cariIlce"] = [
            "Cari İlçe Adı", "Cari Ilçe Adı", "Cari Ilce Adı",
            "Cari İlçe", "Cari Ilçe", "Cari Ilce", "İlçe", "Ilçe", "Ilce"
            ],
            ["cariAdres"] = ["Adres", "Cari Adres", "Adres1", "Adres 1", "Açık Adres", "Acik Adres",
            "Teslimat Adresi"],
            ["sahisYetkiliAdiSoyadi"] = [
            "Sor.Personel Adı", "Sor.Personel Adi", "Sor.Personel",
            "Sorumlu Personel Adı", "Sorumlu Personel", "Personel Adı",
            "Personel Adi", "Yetkili Adı", "Yetkili Ad Soyad", "Yetkili"
            ],
            ["malzemeKodu"] = ["MalzemeKodu", "Malzeme Kodu", "Stok Ko...", "Stok Kodu", "Ürün Kodu", "Stok"],
            ["excelBirim"] = ["Birim", "Brm", "Birim1", "Birim Adı", "BirimAdi", "Unit"],
            ["miktar"] = ["Satış Miktarı", "Satis Miktari", "Satış M...", "Miktar", "Adet"],
            ["miktar2"] = ["Litre Miktarı", "Litre Mi...", "LitreMiktari", "Litre"],
            ["fiyatKolonAdi"] = [
            "Fiyat (Kdv Dahil)", "Fiyat (KDV Dahil)", "Fiyat (Kdv Hariç)",
            "Fiyat (KDV Hariç)", "Fiyat", "Birim Fiyat", "BirimFiyat"
            ],
            ["fiyat"] = [
            "Fiyat (Kdv Dahil)", "Fiyat (KDV Dahil)", "Fiyat (Kdv Hariç)",
            "Fiyat (KDV Hariç)", "Fiyat", "Birim Fiyat", "BirimFiyat"
            ],
            ["genelTutar"] = ["Genel Toplam", "GenelToplam", "Toplam", "Genel T...", "Genel Tutar"],
            ["kdvTutar"] = ["Kdv Tutar", "KdvTutar", "Kdv T...", "Kdv Tutarı", "KDV Tutar", "KDV Tutarı"],
            ["brutAlacak"] = [
            "Brüt Tutar", "Brut Tutar", "Brüt Alacak",
            "Brut Alacak", "Brüt Alacak Tutarı", "Brüt", "Brut"
            ],
            ["iskontoTutar"] = [
            "İskonto Tutar", "Iskonto Tutar", "İskonto Tutarı",
            "Iskonto Tutari", "İskonto", "Iskonto", "isk. tutar", "iskonto", "İsk. Tutar"
            ],
            ["netAlacak"] = ["Net Tutar", "NetTutar", "Net Alacak", "NetAlacak", "Net Alacak Tutarı", "Net"],
            ["kdvOraniExcel"] = ["Kdv Oranı", "Kdv Orani", "KDV Oranı", "KDV Orani", "Kdv%", "KDV%"],
            ["isk1Excel"] = ["isk1", "İsk1", "Isk1", "İsk 1", "isk 1", "Isk 1"],
            ["aciklama"] = ["Aciklama", "Açıklama", ""],
            ["depoKoduExcel"] = [
            "Depo Kodu", "DepoKodu", "Depo", "Depo No",
            "DepoNo", "Ambar Kodu", "AmbarKodu", "Ambar", "DepoKodu..."
            ],
            ["malzemeAdi"] = ["Stok Aç...", "Stok Açıklama", "Stok Adı", "Malzeme Adı", "Ürün Adı"],
            ["Brm1"] = ["Birim", "Brm", "Birim1"],
            ["tarihExcel"] = ["Tarih", "Tarih"],
            ["personelKodu"] = [
            "Personel Kodu", "PersonelKodu", "Personel Kod",
            "Plasiyer Kodu", "PlasiyerKodu", "Temsilci Kodu"
            ],
            ["personelAdi"] = [
            "Personel Adı", "PersonelAdı", "Personel", "Sor.Per...",
            "Sor.Per", "Sor.Per...", "Plasiyer", "Temsilci", "Temsilci Adı", "TemsilciAdı"
            ],
            ["bn"] = ["Belge No", "BelgeNo", "Belge Numarası", "BelgeNumarası"],
            ["fn"] = ["Fatura No", "FaturaNo", "Fatura Numarası", "FaturaNumarası"]
        };

    /// <summary>
    /// Not a subset of Transfer. Here cariKodu also lists short and truncated forms such as "Cari",
    /// "Kodu" and "Cari He...", and miktar includes the litre headings that Transfer keeps under
    /// miktar2. The keys netTutar, genelToplam and brutTutar exist only in this table, and their
    /// lists overlap with Transfer's netAlacak, genelTutar and brutAlacak.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> Validation =
        new Dictionary<string, string[]>
        {
            ["cariKodu"] = new[]
            {
            "Cari Hesap Kodu", "CariHesapKodu",
            "Cari Hesap Kodu", "CariKodu", "Cari Kodu", "Cari He...", "Cari Hes...", "Cari Hesap...", "Cari", "Kodu",
            "Hesap Kodu", "HesapKodu", "Müşteri Kodu", "Musteri Kodu",
            "MusteriKodu", "Cari Kod", "CariKod"
            },
            ["malzemeKodu"] = ["MalzemeKodu", "Malzeme Kodu", "Stok Ko...", "Stok Kodu", "Ürün Kodu", "Stok"],
            ["excelBirim"] = ["Birim", "Brm", "Birim1", "Birim Adı", "BirimAdi", "Unit"],
            ["miktar"] = [
            "Miktar", "Satış M...", "Satış Miktarı", "Miktar", "Adet",
            "Litre Mi...", "Litre Miktarı"
            ],
            ["fiyat"] = ["Fiyat", "Birim Fiyat", "Fiyat"],
            ["netTutar"] = ["Net Tutar", "NetTutar", "Net"],
            ["genelToplam"] = ["Genel Toplam", "GenelToplam", "Toplam"],
            ["brutTutar"] = ["Brüt Tu...", "Brüt Tutar", "Brüt", "Brut"],
            ["personelAdi"] = [
            "Personel Adı", "PersonelAdı", "Personel", "Sor.Per...",
            "Sor.Per", "Sor.Per...", "Plasiyer", "Temsilci", "Temsilci Adı", "TemsilciAdı"
            ]
        };
}
