/*
 * Builds report layout bytes by handing a title and a column list to
 * ProductionRecipeListTemplate.Bytes. Each column tuple gives a field name, a caption, a size
 * number, and a flag that is true only on amount or quantity columns such as Miktar, Borç and
 * Tutar. Most classes return one fixed layout. The cooperative and personnel templates pick theirs
 * from the report class name, and the two balance classes share one column set.
 * PreAccountingBalanceTemplate.Ensure decides whether a stored layout is kept or replaced by its
 * standard one.
 */
namespace Allevik.Platform.Server;

// The standard web layouts of the list and form reports ReportRenderer.Template names. Each is the
// plain list layout (ProductionRecipeListTemplate) over the columns of its report table.

internal static class WorkOrderReportTemplate
{
    /// <summary>
    /// Miktar is the only flagged column here.
    /// </summary>
    internal static byte[] Bytes() => ProductionRecipeListTemplate.Bytes("Üretim İş Emri",
    [("IsemriNo", "İş Emri No", 100, false), ("Tarih", "Tarih", 90, false), ("MalzemeKodu", "Ürün Kodu", 110, false), ("MalzemeAdi", "Ürün Adı", 260, false),
     ("Miktar", "Miktar", 90, true), ("Birim", "Birim", 70, false), ("Aciklama", "Açıklama", 240, false)]);
}

internal static class ServiceMaintenancePrintTemplate
{
    /// <summary>
    /// Tutar is the only flagged column; the customer, device and fault columns are plain text.
    /// </summary>
    internal static byte[] Bytes() => ProductionRecipeListTemplate.Bytes("Teknik Servis Formu",
    [("FormNo", "Form No", 90, false), ("Tarih", "Tarih", 90, false), ("CariAdi", "Müşteri", 220, false), ("Cihaz", "Cihaz", 180, false),
     ("Ariza", "Arıza", 220, false), ("YapilanIslem", "Yapılan İşlem", 220, false), ("Tutar", "Tutar", 90, true)]);
}

/// <summary>
/// Any name not matched below, including XtraReportCooperative2Web, falls through to the Sicil
/// Listesi layout.
/// </summary>
internal static class CooperativeReportTemplate
{
    /// <summary>XtraReportCooperative1Web … 5Web: statement, list, debit/credit list, receipt, card.</summary>
    internal static byte[] Bytes(string reportClass) => reportClass switch
    {
        "XtraReportCooperative1Web" => ProductionRecipeListTemplate.Bytes("Sicil Ekstresi",
            [("Tarih", "Tarih", 90, false), ("BelgeNo", "Belge No", 100, false), ("Aciklama", "Açıklama", 300, false), ("Borc", "Borç", 110, true), ("Alacak", "Alacak", 110, true), ("Bakiye", "Bakiye", 110, true)]),
        "XtraReportCooperative3Web" => ProductionRecipeListTemplate.Bytes("Sicil Borç Alacak Listesi",
            [("SicilNo", "Sicil No", 100, false), ("AdiSoyadi", "Adı Soyadı", 260, false), ("Borc", "Borç", 120, true), ("Alacak", "Alacak", 120, true), ("Bakiye", "Bakiye", 120, true)]),
        "XtraReportCooperative4Web" => ProductionRecipeListTemplate.Bytes("Sicil Tahsilat Makbuzu",
            [("Tarih", "Tarih", 90, false), ("MakbuzNo", "Makbuz No", 100, false), ("SicilNo", "Sicil No", 100, false), ("AdiSoyadi", "Adı Soyadı", 240, false), ("Aciklama", "Açıklama", 240, false), ("Tutar", "Tutar", 110, true)]),
        "XtraReportCooperative5Web" => ProductionRecipeListTemplate.Bytes("Sicil Bilgi Formu",
            [("SicilNo", "Sicil No", 100, false), ("AdiSoyadi", "Adı Soyadı", 240, false), ("TcKimlikNo", "T.C. Kimlik No", 120, false), ("Adres", "Adres", 300, false), ("Telefon", "Telefon", 120, false)]),
        _ => ProductionRecipeListTemplate.Bytes("Sicil Listesi",
            [("SicilNo", "Sicil No", 100, false), ("AdiSoyadi", "Adı Soyadı", 240, false), ("Grup", "Grup", 140, false), ("Telefon", "Telefon", 120, false), ("Bakiye", "Bakiye", 120, true)])
    };
}

internal static class FinanceStatusReportTemplate
{
    /// <summary>
    /// Borç, Alacak and Bakiye are the flagged columns; Grup, Kodu and Adı are text.
    /// </summary>
    internal static byte[] Bytes() => ProductionRecipeListTemplate.Bytes("Finans Durum Raporu",
    [("Grup", "Grup", 160, false), ("Kodu", "Kodu", 110, false), ("Adi", "Adı", 300, false), ("Borc", "Borç", 120, true), ("Alacak", "Alacak", 120, true), ("Bakiye", "Bakiye", 120, true)]);
}

/// <summary>
/// Only the title depends on reportClass; any other class name gets the card title "Personel Kart
/// Bilgisi" with the same seven columns.
/// </summary>
internal static class PersonnelReportTemplate
{
    /// <summary>The personnel card, entry and exit forms share the card's columns.</summary>
    internal static byte[] Bytes(string reportClass) => ProductionRecipeListTemplate.Bytes(
        reportClass switch { "XtraReportPersonnelEntryWeb" => "İşe Giriş Formu", "XtraReportPersonnelExitWeb" => "İşten Çıkış Formu", _ => "Personel Kart Bilgisi" },
        [("SicilNo", "Sicil No", 90, false), ("AdiSoyadi", "Adı Soyadı", 220, false), ("TcKimlikNo", "T.C. Kimlik No", 120, false), ("Bolum", "Bölüm", 140, false),
         ("Gorevi", "Görevi", 140, false), ("GirisTarihi", "Giriş Tarihi", 100, false), ("CikisTarihi", "Çıkış Tarihi", 100, false)]);
}

internal static class AccountingPeriodBalanceTemplate
{
    /// <summary>
    /// Reuses BalancePlanTemplate's four account columns under the shorter title "Bilanço".
    /// </summary>
    internal static byte[] Bytes() => BalancePlanTemplate.Bytes("Bilanço");
}

internal static class BalancePlanTemplate
{
    /// <summary>
    /// The parameterless overload supplies the default title "Bilanço Raporu".
    /// </summary>
    internal static byte[] Bytes() => Bytes("Bilanço Raporu");

    /// <summary>
    /// Aktif and Pasif are the flagged columns; the wide Hesap Adı column holds the account name.
    /// </summary>
    internal static byte[] Bytes(string title) => ProductionRecipeListTemplate.Bytes(title,
        [("Kod", "Hesap Kodu", 120, false), ("Adi", "Hesap Adı", 420, false), ("Aktif", "Aktif", 150, true), ("Pasif", "Pasif", 150, true)]);
}

/// <summary>
/// Ensure decodes the layout as UTF-8 and searches it ordinally and case-sensitively for either
/// binding marker. A layout containing "DataBindings" comes back as the same array. An empty array,
/// or one with neither marker, is replaced by the standard bytes from Bytes().
/// </summary>
internal static class PreAccountingBalanceTemplate
{
    /// <summary>
    /// A balance layout that binds no field (an empty or unbound design) prints nothing of the
    /// balance, so the standard template takes its place; any other layout is used as it is.
    /// </summary>
    internal static byte[] Ensure(byte[] layout) =>
        System.Text.Encoding.UTF8.GetString(layout).Contains("ExpressionBindings", StringComparison.Ordinal) || System.Text.Encoding.UTF8.GetString(layout).Contains("DataBindings", StringComparison.Ordinal) ? layout : Bytes();

    /// <summary>
    /// This is the replacement Ensure returns: Grup and Kalem as text, with Aktif and Pasif as the
    /// flagged columns.
    /// </summary>
    internal static byte[] Bytes() => ProductionRecipeListTemplate.Bytes("Ön Muhasebe Bilanço Raporu",
        [("Grup", "Grup", 160, false), ("Kalem", "Kalem", 360, false), ("Aktif", "Aktif", 150, true), ("Pasif", "Pasif", 150, true)]);
}
