using Allevik.Platform.Application;
using Microsoft.Data.SqlClient;

namespace Allevik.Platform.Server;

/// <summary>
/// Writes cash vouchers (dbo.KasaFisleri) with their customer (dbo.CariHareketleri) and bank
/// (dbo.BankaHareketleri) movements, module 4, and reads a customer receipt back. Verify runs before
/// every write.
/// </summary>
internal sealed class CashDocumentStore(SqlConnection connection, CashWriteContext context, int timeout, Action verify)
{
    /// <summary>
    /// Collections (1) and withdrawals from the bank (70) bring money into the cash box; every
    /// other type takes it out.
    /// </summary>
    internal static bool Incoming(int type) => type is 1 or 70;

    /// <summary>
    /// Saves in its own transaction; posted runs inside it after the voucher and its movements are
    /// written, and the commit follows only when it succeeds.
    /// </summary>
    internal async Task<int> Save(CashDocumentSave voucher, CancellationToken ct, Func<SqlTransaction, int, CancellationToken, Task>? posted, bool serializable)
    {
        using var t = (SqlTransaction)await connection.BeginTransactionAsync(serializable ? System.Data.IsolationLevel.Serializable : System.Data.IsolationLevel.ReadCommitted, ct);
        var id = await SaveInTransaction(voucher, t, ct);
        if (posted is not null) await posted(t, id, ct);
        await t.CommitAsync(ct);
        return id;
    }

    /// <summary>Only new vouchers are written; the new KasaFisleri id is returned.</summary>
    internal async Task<int> SaveInTransaction(CashDocumentSave voucher, SqlTransaction t, CancellationToken ct)
    {
        verify();
        if (voucher.Id != 0) throw new ArgumentException("Yalnız yeni kasa fişi kaydedilebilir.");
        if (voucher.Amount <= 0 || voucher.Rate <= 0) throw new ArgumentException("Kasa fişi tutarı ve kuru sıfırdan büyük olmalı.");
        if (voucher.Hidden == true && !context.CanHidden) throw new ErpAccessDeniedException();
        if (!context.CanDepartment(voucher.Department)) throw new ErpAccessDeniedException();
        var cash = (await SqlRowReader.Read(connection, t, "SELECT ID,YetkiKodu FROM dbo.KasaKartlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1",
            timeout, ct, ("@id", voucher.CashId), ("@company", context.Company))).SingleOrDefault();
        if (cash is null || !context.CanCode(cash["YetkiKodu"])) throw new ErpAccessDeniedException();
        var local = voucher.Amount * voucher.Rate; var incoming = Incoming(voucher.Type);
        var header = new Dictionary<string, object?>
        {
            ["SirketKodu"] = context.Company, ["BolumKodu"] = voucher.Department, ["Tarih"] = voucher.Date, ["No"] = voucher.Number, ["Turu"] = voucher.Type,
            ["Durumu"] = voucher.Status, ["GizliBelge"] = voucher.Hidden == true, ["KasaId"] = voucher.CashId, ["CariId"] = voucher.CustomerId, ["BankaHesapId"] = voucher.BankId,
            ["PlasiyerId"] = voucher.SalespersonId, ["DovizTuru"] = voucher.CurrencyId, ["DovizKuru"] = voucher.Rate, ["Borc"] = incoming ? local : 0m, ["Alacak"] = incoming ? 0m : local,
            ["Toplam"] = local, ["DovizToplami"] = voucher.Amount, ["Aciklama"] = voucher.Description, ["EkAciklama"] = voucher.ExtraDescription, ["BelgeNo"] = voucher.DocumentNumber,
            ["Ozelkod"] = voucher.SpecialCode, ["EklemeZamani"] = DateTime.Now, ["EkleyenKullaniciId"] = context.UserId, ["EkleyenKullaniciAdiSoyadi"] = context.UserName
        };
        var id = await SqlRecordWriter.WriteSourceReceipt(connection, t, "KasaFisleri", "ID", 0, header, timeout, ct);
        // A collection credits the customer and a payment debits it, the mirror of the cash box.
        if (voucher.CustomerId > 0)
            await SqlRecordWriter.WriteSourceReceipt(connection, t, "CariHareketleri", "ID", 0, new()
            {
                ["SirketKodu"] = context.Company, ["BolumKodu"] = voucher.Department, ["CariId"] = voucher.CustomerId, ["HareketBelgeId"] = id, ["HareketModul"] = 4,
                ["Turu"] = voucher.Type, ["GirisCikisKodu"] = incoming ? 1 : 0, ["Borc"] = incoming ? 0m : local, ["Alacak"] = incoming ? local : 0m, ["Tutar"] = local, ["AcikTutar"] = local,
                ["DovizTuru"] = voucher.CurrencyId, ["DovizTutar"] = voucher.Amount, ["DovizKuru"] = voucher.Rate, ["No"] = voucher.Number, ["BelgeNo"] = voucher.DocumentNumber,
                ["BelgeOzelKodu"] = voucher.SpecialCode, ["Tarih"] = voucher.Date, ["KayitTarihi"] = DateTime.Now, ["Aciklama"] = voucher.Description,
                ["PlasiyerId"] = voucher.SalespersonId, ["GizliBelge"] = voucher.Hidden == true, ["AmbarId"] = -1
            }, timeout, ct);
        // Money into the cash box leaves the bank account and the other way round.
        if (voucher.BankId > 0)
            await SqlRecordWriter.WriteSourceReceipt(connection, t, "BankaHareketleri", "ID", 0, new()
            {
                ["SirketKodu"] = context.Company, ["BolumKodu"] = voucher.Department, ["BankaId"] = voucher.BankId, ["HareketBelgeId"] = id, ["HareketModul"] = 4,
                ["Turu"] = voucher.Type, ["Borc"] = incoming ? 0m : voucher.Amount, ["Alacak"] = incoming ? voucher.Amount : 0m, ["DovizKuru"] = voucher.Rate, ["Tutar"] = local,
                ["No"] = voucher.Number, ["BelgeNo"] = voucher.DocumentNumber, ["Tarih"] = voucher.Date, ["Aciklama"] = voucher.Description, ["GizliBelge"] = voucher.Hidden == true
            }, timeout, ct);
        return id;
    }

    /// <summary>
    /// The customer movement of one cash voucher on the given cash box, for the collection
    /// receipt. A row out of the user's scope reads as missing.
    /// </summary>
    internal async Task<ReportDataTable> ReceiptData(int cashId, int documentId, int type, CancellationToken ct)
    {
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT h.ID,h.Tarih,h.No,h.BelgeNo,h.Aciklama,h.Tutar,h.DovizTutar,h.DovizTuru,f.Turu FisTuru,k.KasaKodu,k.Adi KasaAdi,k.YetkiKodu KasaYetkiKodu,c.Kodu CariKodu,c.Adi CariAdi,c.YetkiKodu,c.BolumKodu,@type Tur,CAST(N'' AS nvarchar(400)) TutarYazi " +
            "FROM dbo.CariHareketleri h JOIN dbo.KasaFisleri f ON f.ID=h.HareketBelgeId AND f.SirketKodu=h.SirketKodu JOIN dbo.KasaKartlari k ON k.ID=f.KasaId AND k.SirketKodu=f.SirketKodu " +
            "JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu WHERE h.ID=@id AND h.HareketModul=4 AND f.KasaId=@cash AND h.SirketKodu=@company",
            timeout, ct, ("@id", documentId), ("@cash", cashId), ("@company", context.Company), ("@type", type));
        var row = rows.SingleOrDefault(r => context.CanCode(r["KasaYetkiKodu"]) && context.CanCode(r["YetkiKodu"]) && context.CanDepartment(r["BolumKodu"]))
            ?? throw new KeyNotFoundException("Makbuz hareketi bulunamadı.");
        return new("Table1", row.Select(p => new ReportDataColumn(p.Key, p.Value is null ? "string" : CustomerGuideReportStore.SqlType(p.Value.GetType()))).ToArray(), [row]);
    }
}
