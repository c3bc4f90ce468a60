using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>A station collection and the bank receipt it created.</summary>
internal sealed record StationBankReceiptLink(int CollectionId, int BankReceiptId);

/// <summary>
/// Finds, inside the caller's transaction, the bank receipt a station collection
/// (dbo.IstasyonTahsilatlari) is linked to, and keeps the collection locked until that
/// transaction ends.
/// </summary>
internal sealed class StationBankReceiptLinks(SqlConnection connection, string company, int timeout)
{
    /// <summary>A missing collection, one of another company and one without a receipt are all denied.</summary>
    internal async Task<StationBankReceiptLink> Demand(int collectionId, SqlTransaction transaction, CancellationToken ct)
    {
        if (transaction.Connection != connection) throw new InvalidOperationException("Bağlı fiş aynı transaction içinde okunmalıdır.");
        var row = (await SqlRowReader.Read(connection, transaction, "SELECT Id,BankaFisId FROM dbo.IstasyonTahsilatlari WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
            timeout, ct, ("@id", collectionId), ("@company", company))).SingleOrDefault();
        var receipt = Convert.ToInt32(row?.GetValueOrDefault("BankaFisId") ?? 0);
        if (row is null || receipt <= 0) throw new ErpAccessDeniedException();
        return new(collectionId, receipt);
    }
}
