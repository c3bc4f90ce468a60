/*
 * Reads one pallet voucher and its movement lines over the caller's connection and optional
 * transaction. The header query limits the voucher to the company, and to customer access when it
 * has a customer. A voucher with a null or zero CariId passes without an access check. Lines are
 * read only after the header is found, by voucher id and company, in ID order.
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Pallet vouchers (dbo.PaletFisleri) with their pallet movements (dbo.PaletHareket): a voucher
/// whose customer is outside the user's customer access reads as missing.
/// </summary>
internal sealed class PalletVoucherStore(SqlConnection connection, BankContext context, int timeout)
{
    internal async Task<(Dictionary<string, object?>, List<Dictionary<string, object?>>)> Read(int id, SqlTransaction? transaction, CancellationToken ct)
    {
        using var q = new SqlCommand { Connection = connection, Transaction = transaction, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@id", id);
        q.Parameters.AddWithValue("@company", context.Company);
        q.CommandText = "SELECT f.*,c.Kodu CariKodu,c.Adi CariAdi FROM dbo.PaletFisleri f LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=f.SirketKodu"
            + " WHERE f.ID=@id AND f.SirketKodu=@company AND (ISNULL(f.CariId,0)=0 OR c.CariId IS NOT NULL AND " + SqlAccessScope.Customer(q, context.Access, "c") + ")";
        // A missing voucher and one outside customer access both end in the same
        // ErpAccessDeniedException.
        var header = (await SqlRowReader.Read(q, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var lines = await SqlRowReader.Read(connection, transaction,
            "SELECT h.*,p.Kodu,p.Adi FROM dbo.PaletHareket h LEFT JOIN dbo.Paletler p ON p.ID=h.PaletId AND p.SirketKodu=h.SirketKodu WHERE h.FisId=@id AND h.SirketKodu=@company ORDER BY h.ID",
            timeout, ct, ("@id", id), ("@company", context.Company));
        return (header, lines);
    }
}
