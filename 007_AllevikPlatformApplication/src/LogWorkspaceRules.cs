using System.Globalization;

namespace Allevik.Platform.Application;

/// <summary>A table whose records carry the ERP's add/change stamps (EklemeTarihi, DegistirmeTarihi).</summary>
public sealed record LogWorkspaceSource(string Name, string Table);

public static class LogWorkspaceRules
{
    /// <summary>
    /// The record sources of the records mode. The tables are those the server stamps on add and
    /// change (a guess at the list; a source whose table or stamps are missing reads as unavailable).
    /// </summary>
    public static readonly IReadOnlyList<LogWorkspaceSource> Sources =
        [new("Ürün Ağaçları", "UrunAgaclari"), new("Fason Takibi", "FasonTakibi")];

    /// <summary>
    /// The ERP program whose read permission opens a mode; any other mode is rejected. The program
    /// number is a guess (the log screens' number does not ship); errors and commerce also need 99-009.
    /// </summary>
    public static string Program(string mode) => mode switch
    {
        "users" or "errors" or "commerce" or "security" or "passages" or "navigation" or "records" => "99-008",
        _ => throw new ArgumentException("Geçersiz log ekranı.")
    };

    /// <summary>
    /// The users, errors, commerce and security modes take times (to exclusive); the others take
    /// whole days (to inclusive). A range runs forward, from 2000 on, over at most 31 days.
    /// </summary>
    public static (DateTime From, DateTime To) Period(string mode, DateTime from, DateTime to)
    {
        Program(mode);
        bool clock = mode is "users" or "errors" or "commerce" or "security";
        if (!clock) { from = from.Date; to = to.Date; }
        if (from.Year < 2000 || to.Year >= 9999 || to < from || (to.Date - from.Date).TotalDays > (clock ? 31 : 30))
            throw new ArgumentException("En fazla 31 günlük geçerli bir tarih aralığı seçin.");
        return (from, to);
    }

    /// <summary>
    /// A working time as hours:minutes:seconds; hours run past 24, so 90061 gives "25:01:01".
    /// Negative times read as zero.
    /// </summary>
    public static string Duration(long seconds)
    {
        var value = Math.Max(0, seconds);
        return (value / 3600).ToString("00", CultureInfo.InvariantCulture) + ":" + (value % 3600 / 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (value % 60).ToString("00", CultureInfo.InvariantCulture);
    }
}
