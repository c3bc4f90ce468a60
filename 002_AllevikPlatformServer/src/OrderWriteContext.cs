namespace Allevik.Platform.Server;

/// <summary>
/// The company, the signed-in user and the access an order is written under. Imports compare its
/// serialized form taken at preview with the one at save.
/// </summary>
internal sealed record OrderWriteContext(string? CompanyCode, int CompanyId, int UserId, string UserName, bool Admin,
    CustomerAccess Access, Dictionary<string, object?> Company, Dictionary<string, object?> User);
