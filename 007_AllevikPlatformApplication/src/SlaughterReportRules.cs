/*
 * Validates filters for three slaughterhouse report modes and for printing them, and holds the
 * report's column schema and status name lists. Type 1, 2 or 3 selects the program code and title,
 * and any other type throws in both. The print check first reruns the report filter check. It then
 * requires the print scope to match that filter exactly, so a printout cannot differ from the
 * filtered report.
 */
using System;

namespace Allevik.Platform.Application;

public static class SlaughterReportRules
{
    public static string Program(int type) => type switch { 1 => "14-2-5", 2 => "14-2-6", 3 => "14-2-8", _ => throw new ArgumentException("Mezbaa rapor modu geçersiz.") };
    public static string Title(int type) => type switch { 1 => "Besici Ve Kasap Raporu", 2 => "Kesim Destek Raporu", 3 => "Genel Kesim Dökümü", _ => throw new ArgumentException("Mezbaa rapor modu geçersiz.") };
    public static void Validate(int type, SlaughterReportFilter filter)
    {
        // Called only so that an unknown type throws; the result is discarded.
        Program(type);
        if (filter.From.Year < 1753 || filter.To.Year < 1753 || filter.To < filter.From || filter.Breeder == null || filter.Breeder.Length > 4000 || filter.CustomerId < 0) throw new ArgumentException("Mezbaa rapor tarihlerini ve seçimlerini kontrol edin.");
        // Type 2 takes no customer, and only type 3 may set vet status or animal group filters.
        // The upper bounds match the last index of GeneralNames, OffalNames and AnimalGroupNames,
        // and -1 means no vet filter.
        if (type == 2 && filter.CustomerId != 0 || type != 3 && (filter.General != -1 || filter.Offal != -1 || filter.AnimalGroup != 0) || filter.General is < -1 or > 2 || filter.Offal is < -1 or > 5 || filter.AnimalGroup is < 0 or > 2) throw new ArgumentException("Bu mezbaa raporunda kullanılamayan bir filtre gönderildi.");
    }
    public static void Validate(ReportPrintFilter filter)
    {
        // Module 30 marks a slaughter print. Without the nested slaughter filter there is nothing
        // to check the print against.
        if (filter.Module != 30 || filter.Slaughter == null) throw new ArgumentException("Önce mezbaa raporu filtrelerini seçin.");
        Validate(filter.Type, filter.Slaughter);
        // Print dates must equal the report dates once FromDateTime drops the time. Document,
        // customer and list scopes must be empty, and a null list counts as empty.
        if (filter.From != DateOnly.FromDateTime(filter.Slaughter.From) || filter.To != DateOnly.FromDateTime(filter.Slaughter.To) || filter.DocumentId != 0 || filter.CustomerId != 0 || filter.Visibility != "all" ||
            ((filter.Departments?.Length ?? 0) > 0 || (filter.MaterialIds?.Length ?? 0) > 0 || (filter.CashIds?.Length ?? 0) > 0 || (filter.ProjectIds?.Length ?? 0) > 0))
            throw new ArgumentException("Mezbaa rapor filtresi ile baskı kapsamı uyuşmuyor.");
    }
    /// <summary>
    /// Name and type pairs that describe each row of report data. Their order and type strings such
    /// as "int", "dateTime" and "decimal" define the schema.
    /// </summary>
    public static readonly ReportDataColumn[] Columns = [new("Id","int"),new("SirketKodu","string"),new("KupeNo","string"),new("TurId","int"),new("Tur","string"),new("Aciklama","string"),new("GirisTarihi","dateTime"),new("ResmiGirisTarihi","dateTime"),new("CariId","int"),new("CariKodu","string"),new("CariAdi","string"),new("VeterinerPasaportVar","boolean"),new("VeterinerDinlenmeSuresi","int"),new("VeterinerResmiOnay","boolean"),new("VeterinerGenelDavranis","string"),new("VeterinerGenelSaglikDurumu","string"),new("VeterinerEkDinlenmeGereklimi","boolean"),new("DurumKabulRed","boolean"),new("VeterinerNakliyeUygun","boolean"),new("VeterinerKontroluYapanKullId","int"),new("KesimYapildi","boolean"),new("KesimZamani","dateTime"),new("KesimYapanKullId","int"),new("KesimYapanKullaniciAdiSoyadi","string"),new("KesimSonrasiMuayeneYapildi","boolean"),new("KesimSonrasiMuayeneOnayi","boolean"),new("KesimSonrasiMuayeneZamani","dateTime"),new("TartimYapildi","boolean"),new("TartimYapanKullId","int"),new("TartimYapanKullaniciAdiSoyadi","string"),new("TartimZamani","dateTime"),new("SevkEdildi","boolean"),new("SevkYapanKullId","int"),new("SevkYapanKullaniciAdiSoyadi","string"),new("Depolandi","boolean"),new("DepolayanKullId","int"),new("DepolayanKullaniciAdiSoyadi","string"),new("SicakTartimKg","decimal"),new("SogukTartimKg","decimal"),new("BarkodNo","string"),new("SicakTartimKgNet","decimal"),new("SogukTartimKgNet","decimal"),new("HayvanYagli","boolean"),new("VeterinerKontroluYapanKullAdiSoyadi","string"),new("BesiciTckNo","string"),new("BesiciAdiSoyadi","string"),new("HayvanDogumTarihi","dateTime"),new("KucukbasAdet","decimal"),new("KesimSonrasiVeterinerKontrolYapildi","boolean"),new("KesimSonrasiVeterinerKontrolYapan","string"),new("KesimSonrasiVeterinerKontrolZamani","dateTime"),new("KesimSonrasiVeterinerKontrolDurum","string"),new("KesimSonrasiVeterinerKontrolDurumKodu","int"),new("CariKasapNoOzelKod1","string"),new("ResmiBarkodNo","string"),new("VeterinerGenelSakatatSaglikDurumu","string"),new("KesimSonrasiVeterinerKontrolSakatatDurum","string"),new("KesimSonrasiVeterinerKontrolSakatatDurumKodu","int"),new("BesiciIsletmeNo","string"),new("Kalite","string"),new("Etiket1Basim","boolean"),new("Etiket2Basim","boolean"),new("Etiket3Basim","boolean"),new("Etiket4Basim","boolean"),new("Etiket5Basim","boolean"),new("EtiketAdi1","string"),new("EtiketAdi2","string"),new("EtiketAdi3","string"),new("EtiketAdi4","string"),new("EtiketAdi5","string")];
    /// <summary>
    /// The index equals the General status code, 0 to 2, and -1 stands for no choice.
    /// </summary>
    public static readonly string[] GeneralNames = ["Serbest", "Kavurma", "İmha"];
    /// <summary>
    /// The index equals the Offal status code, 0 to 5.
    /// </summary>
    public static readonly string[] OffalNames = ["Serbest", "K.Ciğer İmha", "Sakatat İmha", "Yürek İmha", "Perde İmha", "Yağ Bağırsak İmha"];
    /// <summary>
    /// The index equals the AnimalGroup filter value. 0, the first entry, is the only value allowed
    /// outside type 3.
    /// </summary>
    public static readonly string[] AnimalGroupNames = ["Tümü", "Küçükbaş", "Büyükbaş"];
}
