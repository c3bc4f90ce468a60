/*
 * Declares an asynchronous change call driven only by a PasswordChangeInput and returning no
 * result.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Allevik.Platform.Server;

internal interface IMembershipPasswordChange {
    Task Change(PasswordChangeInput input , CancellationToken ct);
}
