using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The picture records of a material card (dbo.MalzemeResimleri): the company's own records first,
/// then the shared ones without a company, each in ID order.
/// </summary>
internal sealed class SqlMaterialCreationStore(ErpDatabaseSettings settings, string company)
{
    internal Task<List<Dictionary<string, object?>>> Pictures(SqlConnection connection, SqlTransaction? transaction, int material, CancellationToken ct) =>
        SqlRowReader.Read(connection, transaction,
            "SELECT r.ID,r.MalzemeId,r.img1,r.img2,r.img3 FROM dbo.MalzemeResimleri r WHERE r.MalzemeId=@id AND (r.SirketKodu=@company OR r.SirketKodu IS NULL OR r.SirketKodu=N'') ORDER BY CASE WHEN r.SirketKodu=@company THEN 0 ELSE 1 END,r.ID",
            settings.CommandTimeoutSeconds, ct, ("@id", material), ("@company", company));
}
