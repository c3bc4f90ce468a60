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
}
