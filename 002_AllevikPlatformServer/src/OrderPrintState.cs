namespace Allevik.Platform.Server;

/// <summary>The print version of an order (header and lines) and its number.</summary>
internal sealed record OrderPrintState(string Version, string No);

/// <summary>Action is "printed" or "unprinted"; Version is the print version read before.</summary>
internal sealed record OrderPrintStateInput(string Action, string Version, bool DocumentPrint);
