/*
 * Carries one save request: id, version, scope and string field values.
 */
namespace Allevik.Platform.Server;

internal sealed record BankCardSave(int Id,string Version,string Scope,Dictionary<string,string> Values);
