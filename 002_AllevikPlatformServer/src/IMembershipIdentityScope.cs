/*
 * Declares two asynchronous boolean checks, each pairing an integer user with either a company
 * string or a program string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IMembershipIdentityScope {
    Task<bool> Company(int user , string company , CancellationToken ct);
    Task<bool> Program(int user , string program , CancellationToken ct);
}
