namespace Allevik.Platform.Server;

/// <summary>
/// What the licence summary shows: package, seats, mobile users, modules and expiry, with the
/// customer's name, the version update end and the masked key.
/// </summary>
internal sealed record WebLicenseSummary(string Package, int Limit, int Used, int? MobileUsers, string[] Modules, DateTimeOffset? ExpiresUtc)
{
    public string? VersionUpdateEnd { get; init; }
    public string? MaskedLicenseKey { get; init; }
    public string? CustomerName { get; set; }
    public bool CanViewSessions { get; set; }
}
