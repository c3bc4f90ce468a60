/*
 * Declares an asynchronous, argument-free fetch of one row as a string-to-object dictionary.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Allevik.Platform.Server;

internal interface ISharedLoginMessages {
    Task<Dictionary<string,object>> Row(CancellationToken ct);
}
