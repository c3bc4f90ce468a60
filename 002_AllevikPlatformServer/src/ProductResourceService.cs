namespace Allevik.Platform.Server;

internal sealed class ProductResourceService;

/// <summary>
/// The "ProductResources" section.
/// </summary>
internal sealed class ProductResourceSettings
{
    internal const string SectionName = "ProductResources";
}
