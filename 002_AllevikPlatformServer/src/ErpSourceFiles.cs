/*
 * Declares a file check whose Verify returns without reading its arguments.
 */
namespace Allevik.Platform.Server;

internal static class ErpSourceFiles
{
    internal static void Verify(string path, string hash, string configurationDirectory)
    {
    }
}
