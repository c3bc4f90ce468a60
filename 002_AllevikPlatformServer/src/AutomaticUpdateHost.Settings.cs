/*
 * Update-host configuration, defaulting to a 60-minute minimum window and a 600-second drain
 * timeout, plus a TimeoutException subtype for drain timeouts.
 */
namespace Allevik.Platform.Server;
sealed record AutomaticUpdateHostSettings(string SiteRoot, string StateRoot, string ApplicationPool, string HealthUrl, string SqlBackupDirectory, string InstalledVersion, int MinimumWindowMinutes=60, int DrainTimeoutSeconds=600, string? SiteName=null, string[]? PreservePaths=null, string? PublisherKeySha256=null);
sealed class AutomaticUpdateDrainTimeoutException(string message):TimeoutException(message);
