namespace Allevik.Platform.Application;

/// <summary>
/// One routing operation of a PDM node: its position (1–8 are saved), name and minutes.
/// </summary>
public sealed record PdmImportOperation(int Order, string Name, decimal Minutes);
