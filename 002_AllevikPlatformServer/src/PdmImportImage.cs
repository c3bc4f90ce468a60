namespace Allevik.Platform.Server;

/// <summary>
/// One PDM image uploaded beside the XML: its file name and its content as base64 text.
/// </summary>
internal sealed record PdmImportImage(string Name, string Content);
