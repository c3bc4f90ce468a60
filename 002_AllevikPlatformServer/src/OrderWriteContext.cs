namespace Allevik.Platform.Server;

/// <summary>
/// The company code, the signed-in user and the access and settings an order is written under.
/// Imports compare its serialized form taken at preview with the one at save; Scope is what a
/// client echoes back to show it still works under the same user and company.
/// </summary>
internal sealed record OrderWriteContext(string? Company, int CompanyId, int UserId, string UserName, bool Admin,
    CustomerAccess Access, Dictionary<string, object?> CompanyOptions, Dictionary<string, object?> User)
{
    internal string Scope => $"{UserId}:{Company}:{CompanyId}";
}
