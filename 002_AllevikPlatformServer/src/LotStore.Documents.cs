using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// A lot reader bound to one connection, transaction, company and material scope.
/// </summary>
internal sealed partial class LotStore(SqlConnection connection, SqlTransaction? transaction, string company, int timeout, CustomerAccess access)
{
    internal Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, transaction, sql, timeout, ct, args);

    internal Task<List<Dictionary<string, object?>>> Schema(string table, CancellationToken ct) =>
        SqlRecordSchema.Read(connection, transaction, table, timeout, ct);

    /// <summary>Updates (id above 0) or inserts a row of a lot table keyed by ID.</summary>
    internal Task<int> Write(string table, int id, Dictionary<string, object?> values, CancellationToken ct) =>
        SqlRecordWriter.Write(connection, transaction, table, "ID", id, values, timeout, ct);

    /// <summary>The lot card a document may use whose material is within the scope; none is access denied.</summary>
    internal async Task<Dictionary<string, object?>> Card(int id, CancellationToken ct)
    {
        var lot = await DocumentCard(connection, transaction, id, company, timeout, ct) ?? throw new ErpAccessDeniedException();
        using var q = new SqlCommand("", connection, transaction) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@id", I(lot, "MalzemeID"));
        q.CommandText = "SELECT m.MalzemeId FROM dbo.Malzemeler m WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND " + SqlAccessScope.Material(q, access, "m");
        return (await SqlRowReader.Read(q, ct)).Count == 1 ? lot : throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// The lot cards of one type (1 products, 2 raw) the company may use whose material is within the
    /// scope, with their balance; up to 101 rows, so callers can tell there are more.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(int type, string search, CancellationToken ct)
    {
        using var q = new SqlCommand("", connection, transaction) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@type", type); q.Parameters.AddWithValue("@search", search);
        q.CommandText = "SELECT TOP(101) l.ID id,l.LOTNO lotNo,l.MalzemeID materialId,m.Kodu materialCode,m.Adi materialName,b.balance FROM dbo.TBL_DEPO_LOTURUNYERI l"
            + " JOIN dbo.Malzemeler m ON m.MalzemeId=l.MalzemeID AND m.SirketKodu=@company OUTER APPLY(SELECT ISNULL(SUM(h.ANAMIKTAR*h.TUR),0) balance FROM dbo.TBL_DEPO_LOTHAREKET h WHERE h.LOTURUNYERIID=l.ID)b"
            + " WHERE l.TURU=@type AND (l.FIRMA=@company OR ISNULL(l.FIRMA,'')='') AND " + SqlAccessScope.Material(q, access, "m")
            + " AND (@search=N'' OR CHARINDEX(@search,l.LOTNO)>0) ORDER BY l.LOTNO,l.ID";
        return await SqlRowReader.Read(q, ct);
    }

    /// <summary>
    /// Lots of one material a document line may pick, with their balance (ANAMIKTAR*TUR). Empty
    /// lots are listed only when includeEmpty is set. Up to 101 rows, so callers can tell there are
    /// more.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> DocumentChoices(int material, bool includeEmpty, string search, CancellationToken ct) =>
        Rows("SELECT TOP(101) l.ID id,l.LOTNO lotNo,l.TURU type,b.balance FROM dbo.TBL_DEPO_LOTURUNYERI l OUTER APPLY(SELECT ISNULL(SUM(h.ANAMIKTAR*h.TUR),0) balance FROM dbo.TBL_DEPO_LOTHAREKET h WHERE h.LOTURUNYERIID=l.ID)b"
            + " WHERE l.MalzemeID=@material AND (l.FIRMA=@company OR ISNULL(l.FIRMA,'')='' AND EXISTS(SELECT 1 FROM dbo.Malzemeler m WHERE m.MalzemeId=l.MalzemeID AND m.SirketKodu=@company))"
            + " AND (@empty=1 OR b.balance>0) AND (@search=N'' OR CHARINDEX(@search,l.LOTNO)>0) ORDER BY l.LOTNO,l.ID",
            ct, ("@material", material), ("@company", company), ("@empty", includeEmpty), ("@search", search ?? ""));
}
