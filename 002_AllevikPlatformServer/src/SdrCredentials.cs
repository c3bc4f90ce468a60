namespace Allevik.Platform.Server;

/// <summary>
/// Açılım SDR iş arabirimi (SDR_Services.asmx) kimlik bilgileri.
/// </summary>
internal sealed record SdrCredentials(string UserName, string Password, string Version)
{
    /// <summary>
    /// Replaces the record's generated ToString so the password never shows up in logs or string
    /// interpolation.
    /// </summary>
    public override string ToString() => "Açılım SDR credentials (hidden)";
}
