/*
 * Declares an asynchronous check on a company passed as a read-only string-to-object dictionary.
 * It returns no result value.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IErpElectronicSendLicense {
    Task Verify(IReadOnlyDictionary<string, object> company, CancellationToken ct);
}
