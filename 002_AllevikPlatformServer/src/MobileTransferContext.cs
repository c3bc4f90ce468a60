/*
 * Groups a user number, a name and two flags into one immutable value.
 */
namespace Allevik.Platform.Server;

internal sealed record MobileTransferContext(
        int User,
        string Name,
        bool Detailed,
        bool HiddenAllowed);
