using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// The code guides of the bank cards: leaf accounts of the company's account plan, or the system's
/// authority codes the user holds.
/// </summary>
internal static class SqlCardCodeLookup
{
    /// <summary>
    /// An account is a leaf (may take movements) when no other account of its company continues
    /// its code: 100.01 is no leaf while 100.01.001 exists.
    /// </summary>
    internal static string AccountingLeaf(string alias) =>
        $"NOT EXISTS(SELECT 1 FROM dbo.MuhasebeHesapPlani leaf WHERE leaf.SirketKodu={alias}.SirketKodu AND leaf.Id<>{alias}.Id AND leaf.Kod LIKE {alias}.Kod+N'.%')";

    /// <summary>
    /// At most 101 codes matching the search by code or name. Restricted users see only the
    /// authority codes they hold.
    /// </summary>
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, string company, CustomerAccess access, bool accounting, string? search, int timeout, CancellationToken ct)
    {
        if (search?.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        if (accounting)
            return await SqlRowReader.Read(connection, null, "SELECT TOP(101) r.Id id,r.Kod code,r.Adi name FROM dbo.MuhasebeHesapPlani r WHERE r.SirketKodu=@company AND " + AccountingLeaf("r") +
                " AND (@search=N'' OR CHARINDEX(@search,r.Kod)>0 OR CHARINDEX(@search,r.Adi)>0) ORDER BY r.Kod,r.Id", timeout, ct, ("@company", company), ("@search", search ?? ""));
        var rows = await SqlRowReader.Read(connection, null, "SELECT Kodu code,Adi name FROM dbo.YetkiKodlari WHERE (@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,Adi)>0) ORDER BY Kodu",
            timeout, ct, ("@search", search ?? ""));
        return rows.Where(r => access.Unrestricted || access.Codes.Contains(Convert.ToString(r["code"])!)).Take(101).ToList();
    }
}
