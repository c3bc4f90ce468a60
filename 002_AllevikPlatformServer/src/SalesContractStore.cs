using Microsoft.Data.SqlClient;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The sales contract print (Satış Sözleşmesi, 14-5-4): the contract (dbo.Sozlesmeler), its
/// customer, its payment plan (dbo.SozlesmeOdemePlani), the customer movements posted against it
/// and a summary stamped with the printing user. A contract of another company, or whose customer
/// is outside the user's access, is denied.
/// </summary>
internal sealed class SalesContractStore(SqlConnection connection, string company, int timeout, CustomerAccess access, int userId, string userName, string department)
{
    /// <summary>
    /// Contract, customer, payment plan, payments and summary, in this order.
    /// </summary>
    internal async Task<ReportDataTable[]> Print(int id, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        using (var q = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout })
        {
            q.Parameters.AddWithValue("@id", id);
            q.Parameters.AddWithValue("@company", company);
            q.CommandText = "SELECT COUNT(*) FROM dbo.Sozlesmeler s JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=s.SirketKodu WHERE s.Id=@id AND s.SirketKodu=@company AND " + SqlAccessScope.Customer(q, access, "c");
            if (Convert.ToInt32(await q.ExecuteScalarAsync(ct)) != 1) throw new ErpAccessDeniedException();
        }
        Task<ReportDataTable> Read(string name, string sql) => SqlReportTableReader.Read(connection, tx, name, sql, timeout, ct, ("@id", id), ("@company", company));
        var contract = await Read("Sozlesme", "SELECT * FROM dbo.Sozlesmeler WHERE Id=@id AND SirketKodu=@company");
        var customer = await Read("Cari", "SELECT c.Kodu,c.Adi,c.Adres,c.Il,c.Ilce,c.VergiDaire,c.VergiNo,c.TckNo FROM dbo.Sozlesmeler s JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=s.SirketKodu WHERE s.Id=@id AND s.SirketKodu=@company");
        var plan = await Read("OdemePlani", "SELECT Id,Vade,ISNULL(Tutar,0) Tutar,ISNULL(OdenenTutar,0) OdenenTutar,Aciklama FROM dbo.SozlesmeOdemePlani WHERE SozlesmeId=@id AND SirketKodu=@company ORDER BY Vade,Id");
        var payments = await Read("Odemeler", "SELECT Tarih,No,Aciklama,ISNULL(Borc,0) Borc,ISNULL(Alacak,0) Alacak FROM dbo.CariHareketleri WHERE SozlesmeId=@id AND SirketKodu=@company ORDER BY Tarih,ID");
        await tx.CommitAsync(ct);
        decimal total = plan.Rows.Sum(r => Convert.ToDecimal(r["Tutar"])), paid = payments.Rows.Sum(r => Convert.ToDecimal(r["Alacak"]));
        var summary = new Dictionary<string, object?> { ["Toplam"] = total, ["Odenen"] = paid, ["Kalan"] = total - paid, ["YazdiranId"] = userId, ["Yazdiran"] = userName, ["Bolum"] = department };
        return [contract, customer, plan, payments, new("Ozet", [new("Toplam", "decimal"), new("Odenen", "decimal"), new("Kalan", "decimal"), new("YazdiranId", "int"), new("Yazdiran", "string"), new("Bolum", "string")], [summary])];
    }
}
