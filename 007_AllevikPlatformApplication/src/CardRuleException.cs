namespace Allevik.Platform.Application;

/// <summary>
/// A business rule refused the request. Status is the HTTP status the endpoints answer with;
/// Warnings lists the warnings the user has still to confirm.
/// </summary>
public sealed class CardRuleException(string message, int status = 400, IReadOnlyList<string>? warnings = null)
  : Exception(message)
{
  public int Status { get; } = status;
  public IReadOnlyList<string> Warnings { get; } = warnings ?? [];
}
