/*
 * Reads a saved cash or bank voucher through the caller's open connection and transaction, so it
 * must run before that transaction ends. Each method first reads the header by id and company and
 * throws KeyNotFoundException if the header is missing. It then reads the related rows ordered by
 * ID and passes every row through AccountingVoucherStore.Exact. Cash uses context.Company, and
 * Bank uses context.Bank.Company.
 */
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Reads a just-saved financial voucher back inside the save's transaction, so the answer shows
/// exactly what was stored.
/// </summary>
internal static class FinancialPostSaveReader
{
    /// <summary>
    /// The cash voucher with, when movements is true, its customer movements (module 4).
    /// </summary>
    internal static async Task<object> Cash(SqlConnection connection, SqlTransaction t, CashWriteContext context, int id, bool movements, int timeout, CancellationToken ct)
    {
        // SingleOrDefault throws if more than one header matches; none yields the
        // KeyNotFoundException instead.
        var header = (await SqlRowReader.Read(connection, t, "SELECT ID,No,Tarih,Turu,Durumu,KasaId,CariId,BankaHesapId,DovizTuru,DovizKuru,Borc,Alacak,Toplam,DovizToplami,Aciklama,BelgeNo FROM dbo.KasaFisleri WHERE ID=@id AND SirketKodu=@company",
            timeout, ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new KeyNotFoundException("Kaydedilen kasa fişi okunamadı.");
        // When movements is false no query runs and the list is empty. Otherwise customer
        // movements are found by module 4 and the voucher id as HareketBelgeId.
        var lines = movements ? await SqlRowReader.Read(connection, t, "SELECT ID,CariId,Turu,Borc,Alacak,Tutar,DovizTutar FROM dbo.CariHareketleri WHERE SirketKodu=@company AND HareketModul=4 AND HareketBelgeId=@id ORDER BY ID",
            timeout, ct, ("@id", id), ("@company", context.Company)) : [];
        // The property names id, header and movements are the response's JSON shape.
        return new { id, header = AccountingVoucherStore.Exact(header), movements = lines.Select(AccountingVoucherStore.Exact) };
    }

    /// <summary>
    /// The bank voucher with its bank movements and the customer movements it posted (module 7).
    /// </summary>
    internal static async Task<object> Bank(SqlConnection connection, SqlTransaction t, BankVoucherContext context, int id, int timeout, CancellationToken ct)
    {
        // GizliBelge is read back with the header fields.
        var header = (await SqlRowReader.Read(connection, t, "SELECT ID,No,Tarih,Turu,Durumu,BelgeNo,Tutar,Aciklama,GizliBelge FROM dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company",
            timeout, ct, ("@id", id), ("@company", context.Bank.Company))).SingleOrDefault() ?? throw new KeyNotFoundException("Kaydedilen banka fişi okunamadı.");
        // Bank movements point at the voucher directly through BankaFisId.
        var lines = await SqlRowReader.Read(connection, t, "SELECT ID,BankaId,CariId,Turu,Borc,Alacak,Tutar,DovizTuru,DovizKuru,DovizTutar,Komisyon FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND BankaFisId=@id ORDER BY ID",
            timeout, ct, ("@id", id), ("@company", context.Bank.Company));
        // Module 7 customer movements carry a bank movement's ID as HareketBelgeId, not the
        // voucher's id. The subquery therefore gathers this voucher's bank movement ids first.
        var customers = await SqlRowReader.Read(connection, t, "SELECT ID,CariId,Turu,Borc,Alacak,Tutar,DovizTutar FROM dbo.CariHareketleri WHERE SirketKodu=@company AND HareketModul=7 AND HareketBelgeId IN(SELECT ID FROM dbo.BankaHareketleri WHERE SirketKodu=@company AND BankaFisId=@id) ORDER BY ID",
            timeout, ct, ("@id", id), ("@company", context.Bank.Company));
        // Bank lines and the customer movements they posted are returned as separate lists, unlike
        // the cash answer.
        return new { id, header = AccountingVoucherStore.Exact(header), lines = lines.Select(AccountingVoucherStore.Exact), movements = customers.Select(AccountingVoucherStore.Exact) };
    }
}
