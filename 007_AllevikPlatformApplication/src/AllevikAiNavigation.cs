using System.Globalization;
using System.Text.RegularExpressions;

namespace Allevik.Platform.Application;

public static class AllevikAiNavigation
{
    /// <summary>
    /// Lower-cases with Turkish casing and folds the Turkish letters to ASCII (ı, ş, ğ, ü, ö, ç and
    /// the circumflexed vowels), so "Carinin HAREKETLERİ" and "carinin hareketleri" read the same;
    /// runs of white space become one space. Null reads as empty.
    /// </summary>
    public static string Normalize(string? text)
    {
        var value = (text ?? "").ToLower(CultureInfo.GetCultureInfo("tr-TR"));
        foreach (var (from, to) in new[] { ('ı', 'i'), ('ş', 's'), ('ğ', 'g'), ('ü', 'u'), ('ö', 'o'), ('ç', 'c'), ('â', 'a'), ('î', 'i'), ('û', 'u') })
            value = value.Replace(from, to);
        return Regex.Replace(value, @"\s+", " ");
    }

    /// <summary>
    /// "Rapor olarak göster", "tablo olarak göster" and the like: show the previous result as a
    /// table, not a new query.
    /// </summary>
    public static bool PreparedTableRequested(string? text) =>
        Regex.IsMatch(Normalize(text), @"\b(rapor|tablo|grid|liste)\s*(olarak|halinde|seklinde)\s*(goster|ac|getir|ver)");

    /// <summary>
    /// A question for the customer with the highest debt ("en yüksek borç", "en çok borçlu").
    /// </summary>
    public static bool HighestDebtorRequested(string? text) =>
        Regex.IsMatch(Normalize(text), @"\ben\s+(yuksek|fazla|cok|buyuk)\s+borc");

    /// <summary>
    /// A request to open the customer movements ("cari hareketleri aç/göster"), not a how-to question.
    /// </summary>
    public static bool MovementRequested(string? text)
    {
        var t = Normalize(text);
        return t.Contains("hareket") && Regex.IsMatch(t, @"\b(ac|acar|goster|getir)") && !Regex.IsMatch(t, @"\b(nasil|nedir)\b");
    }
}
