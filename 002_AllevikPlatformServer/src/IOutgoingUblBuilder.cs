/*
 * Declares an asynchronous build that turns a read-only snapshot dictionary into a byte array.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IOutgoingUblBuilder {
    Task <byte[]> Build(IReadOnlyDictionary<string,object> snapshot , CancellationToken ct);
}
