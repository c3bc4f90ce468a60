namespace Allevik.Platform.Server;

/// <summary>
/// Credentials for a live bank provider connection. <see cref="ToString"/> never reveals them.
/// </summary>
internal sealed class BankLiveCredentials
{
  /// <summary>
  /// Marks credentials that belong to the web installation.
  /// </summary>
  internal bool WebInstallation = false; public override string ToString() { return "Web App bank credentials (hidden)"; }
  /// <summary>
  /// Every field starts as an empty string rather than null. ToString returns fixed text and reads
  /// none of these fields, so printing or interpolating this object shows no login value.
  /// </summary>
  internal string Provider = "";
  internal string Key = "";
  internal string Secret = "";
  internal string Email = "";
  internal string Password = "";
  internal string ApiKey = "";
  internal string CompanyName = "";
  internal string TaxNo = "";
  internal string LicenseKey = "";
}

/// <summary>
/// One account row as returned by the live bank. BankName, Branch, Iban and Available are optional.
/// </summary>
internal sealed record BankLiveAccount(string Id, string BankId, string Number, string Currency,
                                       decimal Balance, DateTime? BankDate,
                                       string BankName = "", string Branch = "", string Iban = "",
                                       decimal? Available = null);
