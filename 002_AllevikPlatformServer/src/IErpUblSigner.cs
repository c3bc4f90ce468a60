/*
 * Declares asynchronous signing of XML bytes under a UblSignatureScope, returning bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IErpUblSigner {
    Task<byte[]> Sign(byte[] xml, UblSignatureScope scope, CancellationToken ct);
}
