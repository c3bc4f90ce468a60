using Allevik.Platform.Application;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>The mobile collection slips to give the current company: the scope the list gave and the slip ids.</summary>
internal sealed record MobileCollectionAssignment(string Scope, int[] Ids);

/// <summary>
/// Mobile collection slips (ST_TABLO_TAHSILATFIS) whose company is not recorded, and their
/// assignment to the current company. Only an admin may list or assign; a slip is assigned only
/// while it is still unassigned and its customer code is a customer of the company.
/// </summary>
internal sealed class MobileCollectionAssignmentStore(SqlConnection connection, string company, string scope, int timeout, bool admin)
{
    internal async Task<object> List(string? search, CancellationToken ct)
    {
        if (!admin) throw new ErpAccessDeniedException();
        var items = await SqlRowReader.Read(connection, null,
            "SELECT TOP(1000) f.ID,f.TARIH,f.FISNO,f.STKOD,f.CARIKOD,c.Adi CariAdi,f.TOPLAM,f.ACIKLAMA,f.DURUMU FROM dbo.ST_TABLO_TAHSILATFIS f " +
            "LEFT JOIN dbo.Cariler c ON c.Kodu=f.CARIKOD AND c.SirketKodu=@company WHERE NULLIF(f.SirketKodu,N'') IS NULL " +
            "AND (@search=N'' OR f.FISNO LIKE @pattern OR f.CARIKOD LIKE @pattern OR f.STKOD LIKE @pattern) ORDER BY f.TARIH DESC,f.ID DESC",
            timeout, ct, ("@company", company), ("@search", search?.Trim() ?? ""), ("@pattern", "%" + (search?.Trim() ?? "") + "%"));
        return new { scope, items };
    }

    /// <summary>
    /// Sets the company on every chosen slip in one serializable transaction. The recheck runs
    /// before the commit, so a lost admin right or a changed session writes nothing.
    /// </summary>
    internal async Task<object> Assign(MobileCollectionAssignment input, int user, string name, CancellationToken ct, Func<CancellationToken, Task> recheck)
    {
        if (!admin) throw new ErpAccessDeniedException();
        if (input is null || input.Scope != scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden listeleyin.", 409);
        var ids = (input.Ids ?? []).Distinct().ToArray();
        if (ids.Length is 0 or > 1000 || ids.Any(id => id < 1)) throw new ArgumentException("Atanacak tahsilatları seçin.");
        await MobileCollectionCompany.Demand(connection, null, timeout, ct);
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        foreach (var id in ids)
        {
            var row = (await SqlRowReader.Read(connection, transaction,
                "SELECT f.ID,f.SirketKodu,(SELECT COUNT(*) FROM dbo.Cariler c WHERE c.Kodu=f.CARIKOD AND c.SirketKodu=@company) Customers " +
                "FROM dbo.ST_TABLO_TAHSILATFIS f WITH(UPDLOCK,HOLDLOCK) WHERE f.ID=@id", timeout, ct, ("@id", id), ("@company", company))).SingleOrDefault()
                ?? throw new CardRuleException("Tahsilat bulunamadı: " + id, 404);
            if (!string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("SirketKodu"))))
                throw new CardRuleException("Tahsilatın şirketi artık kayıtlı: " + id + ". Yeniden listeleyin.", 409);
            if (Convert.ToInt32(row["Customers"]) != 1) throw new CardRuleException("Tahsilatın carisi bu şirkette yok: " + id, 409);
            await SqlRowReader.Read(connection, transaction, "UPDATE dbo.ST_TABLO_TAHSILATFIS SET SirketKodu=@company WHERE ID=@id", timeout, ct, ("@id", id), ("@company", company));
            await ErpBusinessLog.Write(connection, transaction, timeout, company, user, name, 2, 1, id, "Mobil tahsilat şirkete atandı", false, ct);
        }
        await recheck(ct);
        await transaction.CommitAsync(ct);
        return new { assigned = ids.Length };
    }
}
