namespace Allevik.Platform.Server;

/// <summary>
/// Panorama list modes the server treats specially (numbers as in PanoramaModeCatalog).
/// </summary>
internal static class PanoramaMarker
{
    /// <summary>"Alınan Siparişler": the mode Smart Connect serves.</summary>
    internal const int Order = 7;
}
