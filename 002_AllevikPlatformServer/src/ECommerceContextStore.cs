using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// What an e-commerce screen opens with: the company's warehouses, the stored options of the
/// chosen integration, and for Entegra whether order dates are shown.
/// </summary>
internal sealed class ECommerceContextStore(SqlConnection connection, int timeout, string company)
{
    internal Task<List<Dictionary<string, object?>>> Warehouses(CancellationToken ct)
        => SqlRowReader.Read(connection, null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", timeout, ct, ("@company", company));

    /// <summary>The option rows kept for this integration mode (nop, ticimax, marketplace, entegra, sentos).</summary>
    internal Task<List<Dictionary<string, object?>>> Options(string mode, CancellationToken ct)
        => SqlRowReader.Read(connection, null, "SELECT * FROM dbo.EticaretParametreleri WHERE SirketKodu=@company AND Entegrasyon=@mode ORDER BY Id", timeout, ct, ("@company", company), ("@mode", mode));

    /// <summary>An unset flag on the company row counts as shown.</summary>
    internal async Task<bool> EntegraShowsOrderDate(SqlConnection system, int companyId, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(system, null, "SELECT EntegraSiparisTarihiGoster FROM dbo.Sirketler WHERE ID=@id", timeout, ct, ("@id", companyId));
        return rows.SingleOrDefault()?.GetValueOrDefault("EntegraSiparisTarihiGoster") is not false;
    }
}
