/*
 * Declares one asynchronous code send scoped by an integer company, a channel string and a
 * recipient string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IWebLoginCodeTransport {
    Task Send(int company , string channel , string recipient , string code , CancellationToken ct);
}
