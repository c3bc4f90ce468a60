/*
 * Holds a 64-character uppercase hexadecimal digest constant for user tracking.
 */
namespace Allevik.Platform.Server;

static class UserTrackingPassword
{
    internal const string Sha256 = "91594176D14C592B642687B22C0C25E65E4B7385EADCCED002771631C987A304";
}
