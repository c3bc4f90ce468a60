/*
 * Builds the customer card's field list once, as static arrays. Each CardField carries a key,
 * label, tab and kind, and a select field may also carry its options. Most fields come from the
 * two helpers F and S. Turu and SektorKodu are built directly with their own option lists, and
 * DovizTuru and RaporlamaDovizTuru are select fields given no options in this array.
 * MandatorySettings is read apart from All and links by field key only.
 */
using Allevik.Platform.Contracts;

namespace Allevik.Platform.Application;

/// <summary>
/// The fields of the customer card (dbo.Cariler) by tab. Select fields take their stored values
/// from the desktop card's lists (CustomerSourceOptions) and the sector list; department and
/// currency options come from the company's data.
/// </summary>
public static class CustomerCardFields
{
  /// <summary>
  /// Builds a field without options. The tab defaults to Genel and the kind to text, so F("Tel1",
  /// "Tel 1") lands on Genel as a text field.
  /// </summary>
  private static CardField F(string key, string label, string tab = "Genel", string kind = "text") => new(key, label, tab, kind);
  /// <summary>
  /// Always makes a select field, looking its options up under "comboBoxEdit" plus the list name.
  /// The list name can differ from the key: RiskDavranim reads "comboBoxEditRisklimitiDavranim" and
  /// EIrsaliyeSenaryo reads "comboBoxEditEirsaliyeSenaryo".
  /// </summary>
  private static CardField S(string key, string label, string list, string tab = "Genel") =>
    new(key, label, tab, "select", CustomerSourceOptions.Get("comboBoxEdit" + list));

  /// <summary>
  /// Entries are kept in written order, grouped by tab: Başlık, Genel, Diğer, Finans, Muhasebe,
  /// Sevk, E-Belge. The Turu options turn each type value into text with ToString. As a static
  /// initializer, this array and every CustomerSourceOptions.Get call in it run once per type.
  /// </summary>
  public static readonly CardField[] All = [
    F("Kodu", "Kodu", "Başlık"), F("Adi", "Adı", "Başlık"), F("Adi2", "Kısa Adı", "Başlık"),
    new("Turu", "Türü", "Başlık", "select", CustomerListFilters.Types.Select(t => new CardOption(t.Value.ToString(), t.Label)).ToArray()),
    F("Aktif", "Aktif", "Başlık", "check"), F("BolumKodu", "Bölüm", "Başlık", "lookup"),
    S("KullanimTuru", "Kullanım Türü", "KullanimTuru"), new("SektorKodu", "Sektör", "Genel", "select", CustomerSectorOptions.All),
    S("SirketTuru", "Şirket Türü", "SirketTuru"), F("VergiDaire", "Vergi Dairesi"), F("VergiNo", "Vergi No"), F("TckNo", "TC Kimlik No"),
    F("Adres", "Adres", "Genel", "memo"), F("Ilce", "İlçe"), F("Il", "İl"), F("Ulke", "Ülke"), F("Tel1", "Tel 1"), F("Tel2", "Tel 2"),
    F("CepTel", "Cep Tel"), F("Fax", "Fax"), F("Email", "E-mail"), F("WebSite", "Web Adresi"),
    F("YetkiKodu", "Yetki Kodu", "Diğer"), F("GrupKodu", "Grup", "Diğer", "group"), S("Cinsiyet", "Cinsiyet", "Cinsiyet", "Diğer"),
    F("Not1", "Not", "Diğer", "memo"), F("KonumLatitude", "Konum Latitude", "Diğer", "number"), F("KonumLongitude", "Konum Longitude", "Diğer", "number"),
    new("DovizTuru", "Döviz Türü", "Finans", "select"), new("RaporlamaDovizTuru", "Raporlama Döviz Türü", "Finans", "select"),
    S("OdemeTipi", "Ödeme Tipi", "OdemeTipi", "Finans"), S("SabitFiyatSira", "Sabit Fiyat", "SabitFiyatSira", "Finans"),
    S("HesapKapatmaTipi", "Hesap Kapatma Tipi", "HesapKapatmaTipi", "Finans"), F("VadeTarihiGunSayisi", "Vade Gün Sayısı", "Finans", "number"),
    F("Risklimit", "Risk Limiti", "Finans", "number"), S("RiskDavranim", "Risk Limiti Aşımında", "RisklimitiDavranim", "Finans"),
    F("IslemTarihiKilitGunSayisi", "İşlem Tarihi Kilidi (Gün)", "Finans", "number"),
    F("MuhasebeKodu", "Muhasebe Kodu", "Muhasebe"), F("MuhasebeNazimHesap", "Nazım Hesap", "Muhasebe"), F("OncekiKodu", "Önceki Kodu", "Muhasebe"),
    S("BildirimGunu", "Bildirim Günü", "BildirimGunu", "Sevk"), S("SevkGunu", "Sevk Günü", "SevkGunu", "Sevk"), S("RutGunu", "Rut Günü", "RutGunu", "Sevk"),
    F("EfaturaPkEtiketi", "E-Fatura Posta Kutusu Etiketi", "E-Belge", "label"),
    S("EfaturaSenaryo", "E-Fatura Gönderim Senaryo", "EfaturaSenaryo", "E-Belge"),
    F("EIrsaliyePkEtiketi", "E-İrsaliye Posta Kutusu Etiketi", "E-Belge", "label"),
    S("EIrsaliyeSenaryo", "E-İrsaliye Gönderim Senaryo", "EirsaliyeSenaryo", "E-Belge")
  ];
  /// <summary>
  /// Company settings (dbo.Sirketler columns) that make a card field required, as setting → field.
  /// </summary>
  public static readonly KeyValuePair<string, string>[] MandatorySettings = [
    new("CariVergiNoZorunlu", "VergiNo"), new("CariVergiDaireZorunlu", "VergiDaire"), new("CariEmailZorunlu", "Email"),
    new("CariIlZorunlu", "Il"), new("CariIlceZorunlu", "Ilce"), new("CariAdresZorunlu", "Adres")
  ];
}
