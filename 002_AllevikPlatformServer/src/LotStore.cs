using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Lot cards (TBL_DEPO_LOTURUNYERI) and row readers of the lot screens.
/// </summary>
internal sealed partial class LotStore
{
    internal static int I(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    internal static decimal N(Dictionary<string, object?> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0m);
    internal static string S(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";

    /// <summary>
    /// The lot card a document line may use: the company's own card, or one with a blank FIRMA
    /// whose material belongs to the company. Null when there is none.
    /// </summary>
    internal static async Task<Dictionary<string, object?>?> DocumentCard(SqlConnection connection, SqlTransaction? transaction, int id, string company, int timeout, CancellationToken ct) =>
        (await SqlRowReader.Read(connection, transaction,
            "SELECT l.* FROM dbo.TBL_DEPO_LOTURUNYERI l WITH(UPDLOCK,HOLDLOCK) WHERE l.ID=@id AND (l.FIRMA=@company OR ISNULL(l.FIRMA,'')='' AND EXISTS(SELECT 1 FROM dbo.Malzemeler m WHERE m.MalzemeId=l.MalzemeID AND m.SirketKodu=@company))",
            timeout, ct, ("@id", id), ("@company", company))).SingleOrDefault();
}
