/*
 * Describes quality-control screens: their field lists, the mode definitions per screen kind, the
 * pass or fail evaluation of one criterion and a suggested document number. The evaluation type
 * codes 0, 1 and 2 follow the order of the Types labels.
 */
namespace Allevik.Platform.Application;

public static class QualityControl
{
    public static readonly ProductionField[] Header =
    [
        new("No", "No", "text"),
        new("Tarih", "Tarih Saat", "date"),
        new("OzelKodu", "Özel Kodu", "text"),
        new("Aciklama", "Açıklama", "text")
    ];
    public static readonly ProductionField[] Lines =
    [
        new("Turu", "Türü", "integer"),
        new("Grup", "Grup", "text"),
        new("Aciklama", "Açıklama", "text"),
        new("OnayTxt", "Onay Yazısı", "text"),
        new("RedTxt", "Red Yazısı", "text"),
        new("AralikDegerBasi", "Aralık Değer Başlangıcı", "decimal"),
        new("AralikDegerSonu", "Aralık Değer Bitişi", "decimal"),
        new("KesinDeger", "Kesin Değer", "decimal"),
        new("KesinDegerSapma", "Kesin Değer Sapma Miktarı +/-", "decimal"),
        new("Birim", "Birimi", "text")
    ];
    public static readonly string[] Types = ["Onay / Red", "Numerik Değer Aralığı", "Kesin Değer"];

    /// <summary>
    /// Only the criteria mode carries header fields. Any other kind string throws
    /// ArgumentException.
    /// </summary>
    public static ProductionDefinition Mode(string kind)
        => kind switch
        {
            "criteria" => new(kind, "5-1-6", "FormKaliteKontrolKriterLeri", "Kalite Kontrol Kriter Listeleri", "UretimKaliteKontrolKriterleri", "No", Header),
            "results" => new(kind, "5-2-7", "FormKaliteKontrolFormlari", "Kalite Kontrol Formları", "UretimKaliteKontrolSonuc", "Id", []),
            "auto" => new(kind, "5-2-10", "FormOtoKontrolFormlari", "Üretim Oto Kontrol Formları", "UretimOtoKontrolSonuc", "Id", []),
            "orders" => new(kind, "5-2-18", "FormKaliteKontrolEmirleri", "Ürün Ağacı Üretim Kalite Kontrol Emirleri", "KaliteKontrolUretimUrunAgaciEmirleri", "Id", []),
            _ => throw new ArgumentException("Kalite kontrol modu geçersiz.")
        };

    public static bool Evaluate(int type, decimal value, decimal? start, decimal? end, decimal? exact, decimal? tolerance)
    {
        // Type 0 accepts only 0 or 1, passes on 1 and throws on other values. Type 1 passes within
        // the inclusive range. Type 2 passes within exact plus or minus tolerance, so exact 10
        // with tolerance 0.5 accepts 9.5 to 10.5. A missing bound fails types 1 and 2, and other
        // types throw with code 409.
        return type switch
        {
            0 => value == 0 || value == 1 ? value == 1 : throw new ArgumentException("Onay / red seçin."),
            1 => start is not null && end is not null && value >= start && value <= end,
            2 => exact is not null && tolerance is not null && value >= exact - tolerance && value <= exact + tolerance,
            _ => throw new CardRuleException("Kalite kontrol madde türü desteklenmiyor.", 409)
        };
    }

    /// <summary>
    /// Hour, minute and second are not zero-padded, so 9:05:07 ends in "-9-5-7".
    /// </summary>
    public static string SuggestNumber(DateTime now)
        => $"KKONT-{now:yyyy-MM-dd}-{now.Hour}-{now.Minute}-{now.Second}";
}

public sealed record QualityEfficiencyOrder(
    int Id,
    string Number,
    string Material,
    string Operation,
    bool Done,
    bool Passed,
    DateTime? Time,
    string Inspector);

/// <summary>
/// Null dates and empty strings are the defaults.
/// </summary>
public sealed record QualityEfficiencyFilter(
    DateTime? From = null,
    DateTime? To = null,
    string Inspector = "",
    string Operation = "");
