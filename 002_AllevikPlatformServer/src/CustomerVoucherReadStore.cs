using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads customer vouchers (dbo.CariHareketFisleri) inside the user's scope: the voucher's
/// department, and every customer on its lines inside the user's customer access.
/// </summary>
internal sealed class CustomerVoucherReadStore(SqlConnection connection, BankContext context, int timeout)
{
    /// <summary>
    /// The predicate on voucher alias h; its values are added to the command. A voucher with one
    /// line whose customer is out of scope is out of scope as a whole.
    /// </summary>
    internal static string Scope(SqlCommand q, BankContext context)
    {
        q.Parameters.AddWithValue("@voucherCompany", context.Company);
        var access = context.Access;
        return "h.SirketKodu=@voucherCompany AND " + SqlAccessScope.Department(q, access, "h")
            + " AND NOT EXISTS(SELECT 1 FROM dbo.CariHareketleri p JOIN dbo.Cariler c ON c.CariId=p.CariId AND c.SirketKodu=p.SirketKodu"
            + " WHERE p.HareketModul=2 AND p.HareketBelgeId=h.ID AND p.SirketKodu=h.SirketKodu AND NOT " + SqlAccessScope.Customer(q, access, "c") + ")";
    }

    /// <summary>
    /// The voucher header; a missing or out-of-scope voucher is denied alike.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Open(int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Bir cari fiş seçin.");
        using var q = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        var scope = Scope(q, context);
        q.Parameters.AddWithValue("@id", id);
        q.CommandText = "SELECT h.* FROM dbo.CariHareketFisleri h WHERE h.ID=@id AND " + scope;
        return (await SqlRowReader.Read(q, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
}
