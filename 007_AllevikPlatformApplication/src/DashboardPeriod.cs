namespace Allevik.Platform.Application;

/// <summary>
/// A dashboard month [Start, End) and the month before it [PreviousStart, PreviousEnd).
/// </summary>
public sealed record DashboardPeriod(DateTime Start, DateTime End, DateTime PreviousStart, DateTime PreviousEnd);

public static class DashboardRules
{
    public static DateTime Today => DateTime.Today;
}
