namespace Allevik.Platform.Application;

/// <summary>
/// The accounting transfer report's filter: the transfer mode and the hidden-document mode
/// (2 asks for hidden documents).
/// </summary>
public sealed record AccountingTransferFilter(int Mode, int Hidden = 0);
