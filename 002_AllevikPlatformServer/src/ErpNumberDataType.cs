namespace Allevik.Platform.Server;

/// <summary>
/// Numbering modules (ErpNumberScope.Module) of the documents that take their numbers from the
/// ERP's number templates.
/// </summary>
internal static class ErpNumberDataType
{
    /// <summary>
    /// Production documents; the free production kind is the template's operation.
    /// </summary>
    internal const int FreeProduction = 9;
}
