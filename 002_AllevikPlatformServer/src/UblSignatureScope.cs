/*
 * Immutable record carrying a user's id, names, TaxId and Label.
 */
namespace Allevik.Platform.Server;

internal sealed record UblSignatureScope(int UserId, string UserName, string DisplayName, string TaxId, string Label);
