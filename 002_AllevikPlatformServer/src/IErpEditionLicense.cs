/*
 * Declares a synchronous, argument-free check that answers with a boolean.
 */
namespace Allevik.Platform.Server;

internal interface IErpEditionLicense {
    bool Professional();
}
