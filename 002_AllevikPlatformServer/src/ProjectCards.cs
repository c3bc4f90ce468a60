using System.Text;

namespace Allevik.Platform.Server;

/// <summary>
/// Project card helpers.
/// </summary>
internal static class ProjectCards
{
    /// <summary>
    /// A detailed HTML note is stored as UTF-8 bytes; trailing NULs of the fixed buffer are dropped.
    /// </summary>
    internal static string Html(byte[] note) => Encoding.UTF8.GetString(note).TrimEnd('\0');
}
