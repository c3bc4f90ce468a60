using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Packing lists (dbo.PaketlemeListesi) with their lines (dbo.PaketlemeDetaylari), and the
/// material cards the user may see for them.
/// </summary>
internal sealed class SqlMaterialPackageStore(ErpDatabaseSettings settings, string company)
{
    /// <summary>
    /// The header, its lines in ID order and a version over both. A package of another company, or
    /// none, is denied.
    /// </summary>
    internal async Task<(Dictionary<string, object?>, List<Dictionary<string, object?>>, string)> Read(SqlConnection connection, SqlTransaction? transaction,
        CustomerAccess access, int package, CancellationToken ct)
    {
        var header = (await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.PaketlemeListesi WHERE Id=@id AND SirketKodu=@company",
            settings.CommandTimeoutSeconds, ct, ("@id", package), ("@company", company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var lines = await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.PaketlemeDetaylari WHERE PaketId=@id AND SirketKodu=@company ORDER BY Id",
            settings.CommandTimeoutSeconds, ct, ("@id", package), ("@company", company));
        return (header, lines, AccountingVoucherStore.Version(new { header, lines }));
    }

    /// <summary>
    /// The company's material cards inside the user's authority codes and departments.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Materials(SqlConnection connection, SqlTransaction? transaction, CustomerAccess access, CancellationToken ct)
    {
        using var q = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", company);
        q.CommandText = "SELECT m.MalzemeId id,m.Kodu,m.Adi FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND " + MaterialService.Scope(q, access, "m") + " ORDER BY m.Kodu,m.MalzemeId";
        return await SqlRowReader.Read(q, ct);
    }
}
