/*
 * Builds report data snapshots for printing a single customer movement receipt or customer
 * voucher, and supplies the dispatch-print helpers for kind, program, access, source checks and a
 * content hash. Each customer print accepts only a document id, checks the active user's flags in
 * the system database, and reads through the company database before returning a snapshot that
 * names the report, its main table and its layout. The dispatch helpers share DispatchKind, which
 * queries the material voucher type only when the filter type is 3.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
    private async Task<ReportDataSnapshot> CustomerMovementReceipt(ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
    {
        // Only a positive DocumentId is allowed. Any customer, cash, material, project or
        // department filter, or a visibility other than "all", raises ArgumentException.
        if (input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.Visibility != "all") throw new ArgumentException("Makbuz için tek cari hareket ve ilgili kasa seçin.");
        catalog.VerifyMovementSources();
        await using var raw = menu.SirketBaglantisiOlustur();
        await raw.OpenAsync(ct);
        var user = menu.AktifKullanici;
        // The system connection is scoped to this block, so it is closed before the receipt is
        // read.
        await using (var system = menu.SistemBaglantisiOlustur())
        {
            await system.OpenAsync(ct);
            // Single() throws if the user row is missing or duplicated.
            var flags = (await SqlRowReader.Read(system, null, "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
            // A non-admin is denied only when the flag is exactly true. A null or false value lets
            // the print continue.
            if (!user.Admin && flags.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        }
        // The store runs over the open company connection with a context that carries the company
        // number and id, the user and the customer access.
        var data = new CustomerMovementCommandStore(raw, new CustomerMovementCommandContext(new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access), user.Admin, false), settings.CommandTimeoutSeconds, () => { });
        var receipt = await data.Receipt(input.DocumentId, ct);
        // Called with the receipt and the configuration before the receipt is wrapped. The call's
        // return value is not used.
        CustomerReceiptReader.AmountWords(receipt, configuration);
        // The snapshot holds report name, main table name, layout and a single table.
        return new("CariTahsilatMakbuzu", "Table1", "XtraReportBosSerbestRapor", [receipt]);
    }

    private async Task<ReportDataSnapshot> CustomerVoucherPrint(ReportPrintFilter input, CustomerAccess access, CancellationToken ct)
    {
        if (input.DocumentId <= 0 || input.CustomerId != 0 || input.CashIds is { Length: > 0 } || input.MaterialIds is { Length: > 0 } || input.Departments is { Length: > 0 } || input.ProjectIds is { Length: > 0 } || input.Visibility != "all") throw new ArgumentException("Cari fiş baskısında tek fiş seçin; kısmi mali çıktı üretilemez.");
        catalog.VerifyCustomerVoucherSources();
        var user = menu.AktifKullanici;
        // Company use is checked before any company connection is opened.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        await using var raw = menu.SirketBaglantisiOlustur();
        await raw.OpenAsync(ct);
        // Open is awaited only for its checks and its result is discarded. It runs before the
        // transaction starts.
        await new CustomerVoucherReadStore(raw, new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access), settings.CommandTimeoutSeconds).Open(input.DocumentId, ct);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var flags = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        // Unlike the receipt path, this uses the indexer, so both columns must be present in the
        // row.
        if (!user.Admin && flags["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
        // Serializable isolation together with HOLDLOCK on the header keeps the header, the scope
        // count and the lines consistent until commit.
        await using var tx = (SqlTransaction)await raw.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var header = await Read("CariHareketFisi", "SELECT * FROM dbo.CariHareketFisleri WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ("@id", input.DocumentId), ("@company", menu.SirketNo));
        // Exactly one header must match in this company. A hidden document also needs an admin, or
        // GizliBelgeKullanimi set to true.
        if (header.Rows.Count != 1 || (header.Rows[0].GetValueOrDefault("GizliBelge") is true && !user.Admin && flags["GizliBelgeKullanimi"] is not true)) throw new ErpAccessDeniedException();
        await using var scope = new SqlCommand { Connection = raw, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
        // Scope returns a SQL predicate that is spliced into the text below. @id is added after it
        // on the same command.
        var q = CustomerVoucherReadStore.Scope(scope, new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access));
        scope.Parameters.AddWithValue("@id", input.DocumentId);
        scope.CommandText = $"SELECT COUNT(*) FROM dbo.CariHareketFisleri h WHERE h.ID=@id AND {q}";
        // The header must pass the access predicate, so the count must be exactly 1.
        if (Convert.ToInt32(await scope.ExecuteScalarAsync(ct)) != 1) throw new ErpAccessDeniedException();
        // The lines are rows with HareketModul 2 for this document and the same Turu as the
        // header, ordered by ID.
        var details = await Read("CariHareketKalemleri", """
SELECT p.DovizKuru,p.DovizTuru,dv.[MerkezBankasıKodu] DovizTuruYazi,p.ID,p.CariId,p.Turu,p.Tarih,p.No,p.HareketModul,p.HareketBelgeId,p.GirisCikisKodu,p.Tutar,p.DovizTutar,p.Borc,p.Alacak,p.Aciklama,p.AcikTutar,p.KayitTarihi,p.Vade,p.AmbarId,p.BelgeNo,p.BelgeOzelKodu,p.GizliBelge,p.VirmanAdi,p.VirmanKodu,p.SozlesmeId,
    c.Kodu CariKodu,c.Adi CariAdi,c.Adres CariAdre,c.Il CariIl,c.Ilce CariIlce,c.MahalleAdi CariMahalle,c.VergiNo CariVkno,c.VergiDaire CariVergiDaire,c.TckNo CariTckno,j.Kodu ProjeKodu,j.Adi ProjeAdi
FROM dbo.CariHareketleri p JOIN dbo.Cariler c ON c.CariId=p.CariId AND c.SirketKodu=p.SirketKodu
LEFT JOIN dbo.Dovizturleri dv ON dv.DovizTuru=p.DovizTuru LEFT JOIN dbo.ProjeKodlari j ON j.Id=p.ProjeId AND j.SirketKodu=p.SirketKodu
WHERE p.HareketModul=2 AND p.HareketBelgeId=@id AND p.SirketKodu=@company AND p.Turu=@type ORDER BY p.ID
""", ("@id", input.DocumentId), ("@company", menu.SirketNo), ("@type", header.Rows[0]["Turu"]));
        // The company and user rows come from the system connection, outside the transaction.
        var company = await ReadSystem("Sirket", "SELECT ID,SirketKodu,Adi,TicariUnvani,Adres,Il,Ilce,Tel,Tel2,Fax,Vdairesi,VNo,Email,InternetAdresi FROM dbo.Sirketler WHERE ID=@id", ("@id", menu.AktifSirket.Id));
        var actor = await ReadSystem("Kullanici", "SELECT ID,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar WHERE ID=@id", ("@id", user.Id));
        await tx.CommitAsync(ct);
        // The source check runs again after reading, so the snapshot is returned only if it still
        // passes.
        catalog.VerifyCustomerVoucherSources();
        // The tables are returned in this order: company, lines, user, header.
        return new("CariHareketFisi", "CariHareketKalemleri", "XtraReportBosSerbestRapor", [company, details, actor, header]);

        // These local functions capture raw, tx, system and ct, so every read shares the same
        // connections and token.
        Task<ReportDataTable> Read(string n, string q, params (string N, object? V)[] prms) =>
            SqlReportTableReader.Read(raw, tx, n, q, settings.CommandTimeoutSeconds, ct, prms);

        Task<ReportDataTable> ReadSystem(string n, string q, params (string N, object? V)[] prms) =>
            SqlReportTableReader.Read(system, null, n, q, settings.CommandTimeoutSeconds, ct, prms);
    }

    private async Task<string> DispatchKind(ReportPrintFilter input, CancellationToken ct)
    {
        // Any type other than 3 yields "purchases" without a query.
        if (input.Type != 3) return "purchases";
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await SqlRowReader.Read(c, null, "SELECT Turu FROM dbo.MalzemeFisleri WHERE Id=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", input.DocumentId), ("@company", menu.SirketNo));
        // A missing row is reported as an access denial, not as not-found.
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // For example, Turu 19 gives "credit" and any other value, such as 8, gives "sales".
        return Convert.ToInt32(rows[0]["Turu"]) == 19 ? "credit" : "sales";
    }

    private async Task<string> DispatchPrintProgram(ReportPrintFilter input, CancellationToken ct) => DispatchDocumentTypes.Program(await DispatchKind(input, ct));

    private async Task DispatchPrintAccess(ReportPrintFilter input, CancellationToken ct)
    {
        // A missing dispatch service raises InvalidOperationException before the kind is resolved.
        var service = dispatches ?? throw new InvalidOperationException("İrsaliye servisi bulunamadı.");
        var kind = await DispatchKind(input, ct);
        await service.DispatchPrintAccess(kind, input.DocumentId, ct);
    }

    private void VerifyDispatchPrint() => new MaterialRelatedSourceRules(Path.Combine(AppContext.BaseDirectory, "Configuration")).Verify(
        "dispatch-reports.json",
        5,
        "ERP irsaliye baskı kaynağı değişmiş veya doğrulanamıyor. Eşleme ve testler uyarlanmadan çıktı üretilemez.",
        false);

    private async Task<string> DispatchPrintScope(ReportPrintFilter input, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The repeatable-read transaction holds the rows read by DispatchPrintRecord until the
        // method returns.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // DispatchKind opens its own company connection, outside this transaction.
        var (header, lines) = await dispatches!.DispatchPrintRecord(c, t, await DispatchKind(input, ct), input.DocumentId, ct);
        // The hash covers company number, user id, header and lines, so the same record gives a
        // different hex string for a different user or company.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { company = menu.SirketNo, user = menu.AktifKullanici.Id, header, lines })));
    }
}
