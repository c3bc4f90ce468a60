/*
 * Holds fixed option lists keyed by combo box name. Get turns a list into CardOption pairs whose
 * value is the item's zero-based position written as a string.
 */
using Allevik.Platform.Contracts;
namespace Allevik.Platform.Application;

public static class CustomerSourceOptions
{
    /// <summary>
    /// Stored selections are positions, so reordering or inserting items changes what saved values
    /// mean.
    /// </summary>
    static readonly Dictionary<string, string[]> Values = new() {
        ["comboBoxEditKullanimTuru"] = ["Müşteri", "Tedarikçi", "Bayi / Satıcı", "Distribütör", "Alt Yüklenici / Taşeron", "Fason Üretici", "Personel", "Ortak / Hissedar", "Grup Şirketi", "Kamu Kurumu", "Diğer"],
        ["comboBoxEditSabitFiyatSira"] = ["Tanımlı Değil", "Fiyat 1", "Fiyat 2", "Fiyat 3", "Fiyat 4", "Fiyat 5"],
        ["comboBoxEditOdemeTipi"] = ["Açık Hesap", "Çek", "Senet", "Havale Eft", "Dbs", "Bilinmiyor", "Peşin"],
        ["comboBoxEditHesapKapatmaTipi"] = ["Yaşlandırma Şeklinde", "Özel Hesap Kapatma İle"], ["comboBoxEditSirketTuru"] = ["Gerçek Kişi (Şahıs Şirket)", "Tüzel Kişi (Ltd.,Aş.,Koll.,Kom. Şirket)"], ["comboBoxEditCinsiyet"] = ["Belirtilmemiş", "Kadın", "Erkek"], ["comboBoxEditBildirimGunu"] = ["Belirsiz", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"], ["comboBoxEditSevkGunu"] = ["Belirsiz", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"], ["comboBoxEditRutGunu"] = ["Belirsiz", "Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"], ["comboBoxEditRisklimitiDavranim"] = ["İşleme Devam Edilecek", "Kullanıcı Uyarılacak", "İşlem Durdurulacak"],
        ["comboBoxEditEirsaliyeSenaryo"] = ["TEMELIRSALIYE"], ["comboBoxEditEfaturaSenaryo"] = ["TEMELFATURA", "TICARIFATURA", "IHRACAT", "YOLCUBERABERFATURA", "HKS", "KAMU"] };
    /// <summary>
    /// An unknown key throws KeyNotFoundException. For example, "comboBoxEditCinsiyet" yields the
    /// values "0", "1" and "2".
    /// </summary>
    public static IReadOnlyList<CardOption> Get(string key) => Values[key].Select((s, i) => new CardOption(i.ToString(), s)).ToArray();
}
