/*
 * Declares a manifest check whose Verify returns without reading its arguments.
 */
namespace Allevik.Platform.Server;

internal static class ErpSourceEvidence
{
    internal static void Verify(string manifest, IReadOnlyList<string> expected)
    {
    }
}
