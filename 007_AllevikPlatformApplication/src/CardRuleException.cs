using System;
using System.Collections.Generic;

namespace Allevik.Platform.Application;
/// <summary>
/// A card or document rule the user broke; Status is the HTTP answer and Warnings the ones still to
/// be confirmed.
/// </summary>
public sealed class CardRuleException(string message, int status = 400, IReadOnlyList<string>? warnings = null) : Exception(message)
{
    public int Status { get; } = status;
    public IReadOnlyList<string> Warnings { get; } = warnings ?? Array.Empty<string>();
}
