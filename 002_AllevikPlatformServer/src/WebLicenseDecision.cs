namespace Allevik.Platform.Server;

/// <summary>
/// An accepted server licence: the licence (by its handle), the server and SQL identities it is
/// bound to, when the centre last confirmed it, until when it may be used and how many users it
/// seats. WebPackage is the web package (0 Basic, 1 Standart, 2 Profesyonel).
/// </summary>
internal sealed record ServerLicenseDecision(string LicenseId, string Key, string ServerIdentity, string SqlIdentity,
    bool Allowed, DateTimeOffset VerifiedUtc, DateTimeOffset ValidUntilUtc, int UserLimit)
{
    public int? WebPackage { get; init; }
}

/// <summary>
/// A user seat of the licence: whether one was given, and the seats in use against the limit.
/// </summary>
internal sealed record LicenseSeat(bool Allowed, int Used, int Limit);

/// <summary>
/// The package the licence centre granted: Paket 0..2, the extra module ids and the mobile users.
/// </summary>
internal sealed record WebSoapLicenseSettings(int Paket, string[] EkModuller, int? MobilKullaniciSayisi);

/// <summary>
/// What this installation last learned from the licence centre about one licence.
/// </summary>
internal sealed record WebSoapLicenseState(string LicenseId, string Status, string ServerIdentity, string SqlIdentity,
    int UserLimit, DateTimeOffset? LastSuccessUtc, DateTimeOffset? LastAttemptUtc, DateTimeOffset? LicenseExpiresUtc,
    WebSoapLicenseSettings? Settings);

/// <summary>
/// When a stored licence state may be used, and when the centre must be asked again.
/// </summary>
internal static class WebSoapLicenseRules
{
    /// <summary>
    /// How long the server keeps working without reaching the centre.
    /// </summary>
    internal static readonly TimeSpan OfflineTolerance = TimeSpan.FromDays(7);
    static readonly TimeSpan Interval = TimeSpan.FromHours(24), RetryInterval = TimeSpan.FromMinutes(5);

    static bool Bound(WebSoapLicenseState? state, string id, string server, string sql) =>
        state is not null && state.LicenseId == id && state.ServerIdentity == server && state.SqlIdentity == sql;

    /// <summary>
    /// An active state of this licence, server and SQL instance, confirmed within the offline
    /// tolerance, not expired and seating at least one user.
    /// </summary>
    internal static bool CanUse(WebSoapLicenseState? state, string id, string server, string sql, DateTimeOffset now) =>
        Bound(state, id, server, sql) && state!.Status == "AKTIF" && state.UserLimit > 0
        && state.LastSuccessUtc is { } success && now < success.Add(OfflineTolerance)
        && (state.LicenseExpiresUtc is not { } expiry || now < expiry);

    /// <summary>
    /// A usable state is confirmed once a day; any other state is retried after five minutes.
    /// </summary>
    internal static bool ShouldRefresh(WebSoapLicenseState? state, string id, string server, string sql, DateTimeOffset now) =>
        !Bound(state, id, server, sql) || state!.LastAttemptUtc is not { } attempt
        || now - attempt >= (CanUse(state, id, server, sql, now) ? Interval : RetryInterval);

    /// <summary>
    /// The centre's answer becomes the state; only an AKTIF answer renews the last success.
    /// </summary>
    internal static WebSoapLicenseState Apply(WebSoapLicenseState? old, WebLicenseCheckRequest request, WebLicenseCheckResponse response,
        DateTimeOffset now) =>
        new(request.LicenseId, response.Durum, request.ServerIdentity, request.SqlIdentity, response.KullaniciSayisi,
            response.Durum == "AKTIF" ? now : old?.LastSuccessUtc, now, response.BitisTarihi,
            response.Paket is { } package ? new(package, response.EkModuller, response.MobilKullaniciSayisi) : old?.Settings);

    /// <summary>
    /// The centre could not be reached: the last success stays, so the offline tolerance runs on.
    /// </summary>
    internal static WebSoapLicenseState Offline(WebSoapLicenseState? old, string id, string server, string sql, DateTimeOffset now) =>
        Bound(old, id, server, sql) ? old! with { LastAttemptUtc = now } : new(id, "BEKLIYOR", server, sql, 0, null, now, null, null);
}
