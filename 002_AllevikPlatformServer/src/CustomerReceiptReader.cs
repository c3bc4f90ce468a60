using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>The customer collection receipt (cari tahsilat makbuzu) of one customer movement.</summary>
internal static class CustomerReceiptReader
{
    /// <summary>The movement with its customer; TutarYazi is left for AmountWords.</summary>
    internal static async Task<ReportDataTable> Read(SqlConnection connection, SqlTransaction? tx, string company, int id, int timeout, CancellationToken ct)
    {
        var table = await SqlReportTableReader.Read(connection, tx, "Table1",
            "SELECT h.ID,h.Tarih,h.No,h.BelgeNo,h.Aciklama,h.Alacak Tutar,h.DovizTutar,h.DovizTuru,d.MerkezBankasıKodu DovizTuruYazi,c.Kodu CariKodu,c.Adi CariAdi,c.Adres,c.Il,c.Ilce,c.VergiDaire,c.VergiNo,c.TckNo,CAST(N'' AS nvarchar(400)) TutarYazi " +
            "FROM dbo.CariHareketleri h JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru WHERE h.ID=@id AND h.SirketKodu=@company",
            timeout, ct, ("@id", id), ("@company", company));
        if (table.Rows.Count != 1) throw new KeyNotFoundException("Makbuz hareketi bulunamadı.");
        return table;
    }

    /// <summary>Writes each row's amount (Tutar) in Turkish words under TutarYazi, through the ERP's library.</summary>
    internal static void AmountWords(ReportDataTable receipt, IConfiguration? configuration)
    {
        var words = new ErpAmountWords(configuration ?? new ConfigurationBuilder().Build());
        foreach (var row in receipt.Rows) row["TutarYazi"] = words.Turkish(Convert.ToDecimal(row.GetValueOrDefault("Tutar") ?? 0m));
    }
}
