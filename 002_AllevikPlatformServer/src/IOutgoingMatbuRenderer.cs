/*
 * Declares asynchronous rendering of a read-only snapshot dictionary into a byte array.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IOutgoingMatbuRenderer {
    Task <byte[]> Matbu(IReadOnlyDictionary<string,object> snapshot , CancellationToken ct);
}
