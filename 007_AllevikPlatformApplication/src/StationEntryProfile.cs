namespace Allevik.Platform.Application;

/// <summary>
/// The station entry screen a calculation serves: credit sales or service entries.
/// </summary>
public enum StationEntryProfile
{
    Credit,
    Service
}
