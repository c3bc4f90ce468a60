/*
 * Declares an asynchronous read that takes a connection, an operation and the current time from
 * the caller. It returns rows as string-to-string dictionaries.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IHksRemote {
    Task<List<Dictionary<string,string>>> Read(HksConnection connection , HksOperation operation , System.DateTimeOffset now, CancellationToken ct);
}
