/*
 * Declares one asynchronous call that takes an ElectronicBridgeInput and returns a JsonElement.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IErpElectronicTransport {
    Task<JsonElement> Execute(ElectronicBridgeInput input, CancellationToken ct);
}
