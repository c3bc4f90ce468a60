/*
 * Reads normalized chat text to decide three things: whether it asks for an account-movement
 * report, whether a reply only supplies a period, and which date range it means. A separate class
 * turns a group-by follow-up into a copy of the previous JSON request. Every pattern is matched
 * against the output of AllevikAiNavigation.Normalize. Parse ends with Validate, which can also be
 * run on periods built elsewhere.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Allevik.Platform.Application;

public sealed record AllevikAiReportPeriod(DateOnly From, DateOnly To)
{
    /// <summary>
    /// Three regex gates come first: the text must open with the account-movement phrase, must not
    /// contain the excluded words, and must contain a report verb. After that, each run of letters
    /// must be in the word list, so any extra word rejects the message while digits and punctuation
    /// pass.
    /// </summary>
    public static bool Requested(string? text)
    {
        var t = AllevikAiNavigation.Normalize(text);
        if (!Regex.IsMatch(t, @"^(?:lutfen\s+)?(?:(?:bu|o|su|secili|ilgili)\s+)?cari(?:nin|si|sinin)?\s+(?:hesap\s+)?hareket") ||
            Regex.IsMatch(t, @"\b(nasil|nedir|raporlama|istemi?yorum)\b") || !Regex.IsMatch(t, @"raporla|rapor\w*\s+(ac|goster|hazirla|ver|alabilir)")) return false;
        var words = "lutfen bu o su secili ilgili cari carinin carisi carisinin hesap hareket hareketi hareketini hareketleri hareketlerini rapor raporu raporunu raporla raporlar raporlarmisin raporlarmisiniz misin misiniz ac acar acarmisin acarmisiniz acabilir goster gosterir gosterebilir hazirla ver alabilir o zaman icin den dan ten tan bu gun gune bugun bugune kadar yil ay ile tarih tarihi tarihleri tarihli arasinda"
            .Split(' ').ToHashSet(StringComparer.Ordinal);
        return Regex.Matches(t, @"\p{L}+").All(m => words.Contains(m.Value));
    }

    /// <summary>
    /// Accepts only a message that is nothing but one period form, the same forms Parse reads, with
    /// optional trailing ?, ! or dots.
    /// </summary>
    public static bool FollowUp(string? text)
    {
        var t = AllevikAiNavigation.Normalize(text).Trim();
        return Regex.IsMatch(
            t,
            @"^(?:tarih\s+)?(?:\d{4}\s*['’]?\s*(?:den|dan|ten|tan)\s+(?:bu\s*gun(?:e)?|bugun(?:e)?)\s*(?:kadar)?|\d{4}\s*[-/]\s*\d{4}|\d{4}-\d{2}-\d{2}\s*(?:ile|/|\s)\s*\d{4}-\d{2}-\d{2}|\d{2}\.\d{2}\.\d{4}\s*(?:ile|/|\s)\s*\d{2}\.\d{2}\.\d{4}|bu ay|bu yil)[?!.]*$");
    }

    /// <summary>
    /// Tries the forms in a fixed order: exactly two dates, a date or year up to today, a year
    /// range, this month, then this year. For example, 2022-2024 gives 2022-01-01 to 2024-12-31.
    /// Any other four-digit text throws rather than being ignored, and no date at all gives the
    /// company's whole year.
    /// </summary>
    public static AllevikAiReportPeriod Parse(string? text, DateOnly today, int companyYear)
    {
        // Accepts only the two exact formats; an impossible date such as 31.02.2024 throws.
        static DateOnly D(string value) =>
            DateOnly.TryParseExact(value, new[] { "yyyy-MM-dd", "dd.MM.yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? parsed
                : throw new ArgumentException("Rapor tarihleri geçersiz.");

        var t = AllevikAiNavigation.Normalize(text);
        AllevikAiReportPeriod period;
        var dates = Regex.Matches(t, @"\b(?:\d{4}-\d{2}-\d{2}|\d{2}\.\d{2}\.\d{4})\b");
        if (dates.Count == 2)
            period = new AllevikAiReportPeriod(D(dates[0].Value), D(dates[1].Value));
        else if (Regex.Match(t, @"\b(?:(?<date>\d{2}\.\d{2}\.\d{4})|(?<year>\d{4}))\s*['’]?\s*(?:den|dan|ten|tan)\s+(?:bu\s*gun(?:e)?|bugun(?:e)?)") is { Success: true } since)
            period = new AllevikAiReportPeriod(since.Groups["date"].Success ? D(since.Groups["date"].Value) : new DateOnly(int.Parse(since.Groups["year"].Value), 1, 1), today);
        else if (Regex.Match(t, @"\b(?<first>\d{4})\s*[-/]\s*(?<last>\d{4})\b") is { Success: true } range)
            period = new AllevikAiReportPeriod(new DateOnly(int.Parse(range.Groups["first"].Value), 1, 1), new DateOnly(int.Parse(range.Groups["last"].Value), 12, 31));
        else if (t.Contains("bu ay"))
            period = new AllevikAiReportPeriod(new DateOnly(today.Year, today.Month, 1), today);
        else if (t.Contains("bu yil"))
            period = new AllevikAiReportPeriod(new DateOnly(today.Year, 1, 1), today);
        else if (Regex.IsMatch(t, @"\d{4}"))
            throw new ArgumentException("Tarih aralığını 2024'ten bugüne veya 01.01.2024 / 26.11.2026 biçiminde belirtin.");
        else
            period = new AllevikAiReportPeriod(new DateOnly(companyYear, 1, 1), new DateOnly(companyYear, 12, 31));
        Validate(period);
        return period;
    }

    public static void Validate(AllevikAiReportPeriod period)
    {
        // Rejects years before 1753, reversed ranges and an end of DateOnly.MaxValue.
        if (period.From.Year < 1753 || period.From > period.To || period.To == DateOnly.MaxValue)
            throw new ArgumentException("Rapor tarih aralığı geçersiz.");
    }
}

public static partial class AllevikAiTradeFollowUp
{
    public static bool TryGroup(string? message, out string group)
    {
        group = "";
        var match = GroupCommand().Match(AllevikAiNavigation.Normalize(message).Trim());
        if (!match.Success) return false;
        var raw = match.Groups["group"].Value;
        // Maps the group word by its prefix to a column name; the salesperson forms fall through
        // to BelgePlasiyer.
        group = raw.StartsWith("cari") || raw.StartsWith("musteri") ? "CariAdi"
            : raw.StartsWith("kategori") ? "Kategori"
            : raw.StartsWith("malzeme") || raw.StartsWith("urun") ? "MalzemeAdi"
            : raw.StartsWith("ay") ? "Ay"
            : raw.StartsWith("tarih") || raw.StartsWith("gun") ? "Tarih"
            : "BelgePlasiyer";
        return true;
    }

    public static JsonObject? Request(JsonObject? previous, string? message)
    {
        if (previous is null || !TryGroup(message, out var group)) return null;
        // The deep clone leaves the caller's previous request untouched, and only groupBy is
        // replaced.
        var request = previous.DeepClone().AsObject();
        request["groupBy"] = group;
        return request;
    }

    /// <summary>
    /// Anchored at both ends: optional filler words, one grouping noun with its suffixes, a
    /// grouping marker, an optional verb, then punctuation. Any other word makes the match fail.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:bir\s*de|lutfen|bunu|bunlari)\s+)*(?<group>cari(?:ye|ler(?:e)?)?(?:\s+(?:hesap(?:lar(?:a)?|i)?|hesaba))?|musteri(?:ye|ler(?:e)?)?|kategori(?:ye|ler(?:e)?)?|malzeme(?:ye|ler(?:e)?)?|urun(?:e|ler(?:e)?)?|ay(?:a|lar(?:a)?)?|tarih(?:e)?|gun(?:e|ler(?:e)?)?|plasiyer(?:e)?|satis\s+temsilcisi(?:ne)?|satis\s+tems\s*\(plasiyer\))\s+(?:gore|bazinda|bazli|kirilimi(?:nda)?|dagilimi(?:nda)?)(?:\s+(?:da|de))?(?:\s+(?:gorelim|goster|gosterir\s*misin(?:iz)?|gosterebilir\s*misin(?:iz)?|listele|ver|yap|bakalim|alalim))?(?:\s+bir\s*de)?[?!.]*$", RegexOptions.CultureInvariant)]
    private static partial Regex GroupCommand();
}
