/*
 * Holds one 64-character hexadecimal hash constant and nothing else.
 */
namespace Allevik.Platform.Server;

internal static class PostedRecordSourceContract
{
    internal const string Hash = "2e842d518951b82aecd5d8a90a15bb85eb6ed61349a1df2f63a33895e3f3ca11";
}
