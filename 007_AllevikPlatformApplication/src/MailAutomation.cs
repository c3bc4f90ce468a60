/*
 * Decides whether a scheduled mail is due at a given moment. Period 0 fires every day, period 1 on
 * the weekdays set in a seven-character mask, and period 2 on listed days of the month. Due
 * validates the schedule, builds today's send time, and returns it only if that time has been
 * reached and the last send was before it. Format maps report output codes to file extensions.
 */
namespace Allevik.Platform.Application;

public sealed record MailSchedule(int Period, int Hour, int Minute, string Days = "0000000", string MonthDays = "");

public static class MailScheduleRules
{
    /// <summary>
    /// Converts the current UTC time to Istanbul local time using the Windows-style time zone id.
    /// </summary>
    public static DateTime IstanbulNow() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"));
    public static void Validate(MailSchedule value)
    {
        if (value.Period is < 0 or > 2 || value.Hour is < 0 or > 23 || value.Minute is < 0 or > 59) throw new ArgumentException("Geçerli dönem ve saat seçin.");
        // The weekday mask must be exactly seven '0'/'1' characters with at least one '1'.
        if (value.Period == 1 && (value.Days.Length != 7 || value.Days.Any(c => c is not ('0' or '1')) || !value.Days.Contains('1'))) throw new ArgumentException("En az bir hafta günü seçin.");
        if (value.Period == 2) MonthDays(value.MonthDays);
    }
    public static int[] MonthDays(string value)
    {
        // For example, "15, 1;15" becomes [1, 15] after the values are deduplicated and sorted.
        var parts = value.Split([',',';',' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0 || parts.Any(p => !int.TryParse(p, out var day) || day is < 1 or > 31)) throw new ArgumentException("Ayın günlerini 1–31 arasında girin (ör. 1,15,31).");
        return parts.Select(int.Parse).Distinct().Order().ToArray();
    }
    public static DateTime? Due(MailSchedule value, DateTime now, DateTime? last)
    {
        Validate(value);
        var due = now.Date.AddHours(value.Hour).AddMinutes(value.Minute);
        // A null last compares as false, so a schedule that has never been sent is due.
        if (now < due || last >= due) return null;
        // DayOfWeek has Sunday as 0, so (d+6)%7 maps Monday to index 0 and Sunday to index 6.
        if (value.Period == 1 && value.Days[(((int)now.DayOfWeek) + 6) % 7] != '1') return null;
        // A listed day such as 31 never matches in shorter months.
        if (value.Period == 2 && !MonthDays(value.MonthDays).Contains(now.Day)) return null;
        return due;
    }
    public static string Format(int type) => type switch{0=>"xlsx",1=>"xls",2=>"pdf",3=>"html",_=>throw new ArgumentException("Rapor çıktı türü desteklenmiyor.")};
}
