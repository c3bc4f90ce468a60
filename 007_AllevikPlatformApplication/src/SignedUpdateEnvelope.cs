/*
 * Immutable pair of a payload string and its signature string.
 */
namespace Allevik.Platform.Application;

public sealed record SignedUpdateEnvelope(string Payload, string Signature);
