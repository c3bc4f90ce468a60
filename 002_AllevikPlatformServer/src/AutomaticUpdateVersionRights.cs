namespace Allevik.Platform.Server;

/// <summary>
/// A version the licence's update period does not cover; its message reaches the admin unchanged.
/// </summary>
internal sealed class AutomaticUpdateVersionDeniedException(string message) : Exception(message);

internal sealed record AutomaticUpdateVersionDecision(bool Allowed, string Reason);

internal static class AutomaticUpdateVersionRights
{
    /// <summary>
    /// A version may be installed only when it was published on or before the last day of the
    /// licence's version update period (Istanbul date). A publish time later than now plus
    /// <paramref name="tolerance"/> is not trusted.
    /// </summary>
    internal static AutomaticUpdateVersionDecision Evaluate(DateOnly updateEnd, DateTimeOffset now, DateTimeOffset publishedAt, TimeSpan tolerance)
    {
        if (publishedAt > now + tolerance) return new(false, "Sürüm yayın tarihi gelecekte görünüyor; sunucu saatini kontrol ediniz.");
        var published = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(publishedAt, "Europe/Istanbul").DateTime);
        return published <= updateEnd
            ? new(true, "")
            : new(false, $"Bu sürüm ({published:dd.MM.yyyy}) lisansın versiyon güncelleme süresi ({updateEnd:dd.MM.yyyy}) sonrasında yayınlandı.");
    }
}
