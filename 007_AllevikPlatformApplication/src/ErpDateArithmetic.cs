namespace Allevik.Platform.Application;

/// <summary>
/// Date arithmetic as the ERP's .NET Framework desktop did it, so web and desktop agree on the
/// same due dates.
/// </summary>
public static class ErpDateArithmetic
{
    const long MaxMillis = 315537897600000;

    /// <summary>
    /// Like .NET Framework's DateTime.AddDays: the days are rounded to the nearest whole
    /// millisecond before they are added. A result outside the DateTime range throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static DateTime AddDays(DateTime value, double days)
    {
        var millis = (long)(days * 86_400_000d + (days >= 0 ? 0.5 : -0.5));
        if (millis <= -MaxMillis || millis >= MaxMillis) throw new ArgumentOutOfRangeException(nameof(days));
        return value.AddTicks(millis * TimeSpan.TicksPerMillisecond);
    }
}
