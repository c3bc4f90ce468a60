using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class PropertyTypeCards
{
    /// <summary>
    /// The content type a stored document is served with, from its file name's extension; unknown
    /// extensions are served as plain bytes.
    /// </summary>
    internal static string DocumentMime(string? name) => MaterialFileRules.StoredMime(name);
}
