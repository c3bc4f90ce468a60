namespace Allevik.Platform.Server;

/// <summary>
/// The acting user and company of the material movement admin screens. Scope is handed to the
/// client and must come back unchanged with each change.
/// </summary>
internal sealed record MaterialMovementAdminContext(string Company, int UserId, string UserName, CustomerAccess Access, string Scope);

/// <summary>
/// Confirms a document type conversion read as Version under Scope.
/// </summary>
internal sealed record MaterialVoucherCommand(string Scope, string Version, bool Confirmed);
