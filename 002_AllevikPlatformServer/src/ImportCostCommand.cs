namespace Allevik.Platform.Server;

/// <summary>
/// Applies an import file's expenses to its goods lines. Version is the preview's fingerprint;
/// Basis "amount" shares by net amount, "quantity" by main quantity.
/// </summary>
internal sealed record ImportCostCommand(string Scope, string Version, string Basis = "amount");
