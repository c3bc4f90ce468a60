/*
 * Declares one asynchronous send of a code to a recipient over a channel given as a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IMembershipLoginCodeTransport {
    Task SendShared(string channel , string recipient , string code , CancellationToken ct);
}
