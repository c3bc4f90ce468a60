using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// Mobile collection slips (ST_TABLO_TAHSILATFIS) are scoped to a company by their SirketKodu
/// column and by their customer's card in that company.
/// </summary>
internal static class MobileCollectionCompany
{
    internal static string Predicate(string alias, string company, string schema = "") =>
        $"{alias}.SirketKodu={company} AND EXISTS(SELECT 1 FROM {schema}Cariler mc WHERE mc.SirketKodu={company} AND mc.Kodu={alias}.CARIKOD)";

    /// <summary>Refuses when the slip table has no company column to scope by.</summary>
    internal static async Task Demand(SqlConnection db, SqlTransaction? tx, int timeout, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(db, tx, "SELECT COL_LENGTH('dbo.ST_TABLO_TAHSILATFIS','SirketKodu') n", timeout, ct);
        if (rows.Count == 0 || rows[0]["n"] is null or DBNull) throw new CardRuleException("Mobil tahsilat tablosunda şirket alanı yok; tahsilat aktarılamaz.", 409);
    }

    /// <summary>Refuses a reference already used by a slip whose company is not recorded.</summary>
    internal static async Task DemandKnownReference(SqlConnection db, SqlTransaction? tx, string reference, int timeout, CancellationToken ct, DateTime? date = null)
    {
        var rows = await SqlRowReader.Read(db, tx, "SELECT TOP(1) ID FROM dbo.ST_TABLO_TAHSILATFIS WITH(UPDLOCK,HOLDLOCK) WHERE DigerReferansKodu=@reference AND ISNULL(SirketKodu,N'')=N'' AND (@date IS NULL OR TARIH=@date)",
            timeout, ct, ("@reference", reference), ("@date", date));
        if (rows.Count > 0) throw new CardRuleException("Bu referanslı mobil tahsilatın şirketi kayıtlı değil: " + reference, 409);
    }
}
