namespace Allevik.Platform.Server;

/// <summary>
/// Document modules as stored in HareketModul and the business log.
/// </summary>
internal enum ErpDocModuleKind
{
    Bank = 7,
}
