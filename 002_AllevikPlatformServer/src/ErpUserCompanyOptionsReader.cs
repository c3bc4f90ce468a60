using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The user's row and the company's row of the system database, read together so a long
/// operation can compare their versions before and after.
/// </summary>
internal sealed record ErpUserCompanyOptions(Dictionary<string, object?> User, Dictionary<string, object?> Company);

internal static class ErpUserCompanyOptionsReader
{
    internal static async Task<ErpUserCompanyOptions> Read(SqlConnection system, int userId, int companyId, int timeout, CancellationToken ct)
    {
        var user = await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", timeout, ct, ("@id", userId));
        var company = await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", timeout, ct, ("@id", companyId));
        if (user.Count != 1 || company.Count != 1) throw new ErpAccessDeniedException();
        return new(user[0], company[0]);
    }
}
