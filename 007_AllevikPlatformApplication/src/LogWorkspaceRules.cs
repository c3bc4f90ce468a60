using System.Globalization;

namespace Allevik.Platform.Application;

public static class LogWorkspaceRules
{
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
