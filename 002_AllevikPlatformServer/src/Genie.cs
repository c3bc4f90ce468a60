/*
 * Carries web license activation data: a credentials request, the current activation state, and
 * the outcome of an attempt.
 */
namespace Allevik.Platform.Server;
internal sealed class ActivateWebLicense
{
  public string LicenseId { get; init; }

  public string UserName { get; init; }

  public string Password { get; init; }

  /// <summary>
  /// Fixed text keeps credentials out of any string conversion, such as logging.
  /// </summary>
  public override string ToString() => "Web App activation request (credentials hidden)";
}

internal sealed record WebLicenseActivationState(
    bool Required,
    bool Licensed,
    bool SetupReady,
    string Message,
    int? UserLimit,
    bool Unavailable = false);

internal sealed record WebLicenseActivationResult(
    bool Activated,
    int Status,
    string Message);
