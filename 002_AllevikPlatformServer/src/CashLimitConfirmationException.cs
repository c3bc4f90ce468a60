namespace Allevik.Platform.Server;

/// <summary>
/// A cash posting that crosses a cash limit and needs the user's confirmation; Warnings lists the
/// limits crossed. The customer menu answers it with 409 and the warnings.
/// </summary>
internal sealed class CashLimitConfirmationException(string message, IReadOnlyList<string> warnings) : Exception(message)
{
    internal IReadOnlyList<string> Warnings { get; } = warnings;
}
