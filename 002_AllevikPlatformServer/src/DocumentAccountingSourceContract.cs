/*
 * Exposes one fixed 64-character hexadecimal string as a compile-time internal constant.
 */
namespace Allevik.Platform.Server;

internal static class DocumentAccountingSourceContract {
    internal const string ManifestHash = "1ce1b30628ab2c21c0632ff9aa774932dda92cc06f2bbc9c90c475bf55b43b2f";
}
