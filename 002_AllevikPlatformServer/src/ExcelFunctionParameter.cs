namespace Allevik.Platform.Server;

/// <summary>
/// A named query parameter: Type is the .NET type name (e.g. "System.DateTime"), Deger its value
/// as text, "INDX" when the value comes from the caller at run time.
/// </summary>
internal sealed record ExcelFunctionParameter(string? Name, string? Caption, string? Type, string? Deger);
