/*
 * Wraps raw XML text as an immutable read command value.
 */
namespace Allevik.Platform.Server;

internal sealed record PdmReadCommand(string Xml);
