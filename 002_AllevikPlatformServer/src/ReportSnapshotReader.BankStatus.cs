/*
 * Builds report data snapshots for a bank balance status report and a cheque list report.
 * BankStatus reads the bank flags, gates hidden visibility, loads balance rows over a company
 * connection, then loads the company and user header rows over a system connection. It stamps each
 * balance row with the company and user names and wraps all three tables in one snapshot. Excel
 * passes the same flags and an amount-to-words converter to the cheque store.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader : IReportSnapshotSource
{
    // Collect the bank account balances over a company connection, then read the
    // company and operator header over a separate system connection while the
    // company connection stays open.
    private async Task<ReportDataSnapshot> BankStatus(ReportPrintFilter input, CustomerAccess access, CancellationToken ct = default)
    {
        var flags = await BooksBankFlags(ct);
        // A "hidden" request needs the HiddenUsage flag, and it is refused before any connection
        // opens.
        if (input.Visibility == "hidden" && !flags.HiddenUsage) throw new ErpAccessDeniedException();

        using var customer = menu.SirketBaglantisiOlustur();
        await customer.OpenAsync(ct);
        var customerRows = await new BankBalanceReportStore(customer, menu.SirketNo, access, settings.CommandTimeoutSeconds)
            .Status(input, flags.Item1, flags.Item2, ct);

        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Both header queries must return exactly one row, because the Single calls below throw
        // otherwise.
        var firm = await source.Page("Sirket", "SELECT ID,SirketKodu,Adi,TicariUnvani,Adres,Il,Ilce,Ulke,PostaKodu,Tel,Tel2,Fax,Vdairesi,VNo,TckNo,MersisNo,TicaretSicilNo,YetkiliAdi,YetkiliSoyadi,Email,InternetAdresi,FirmaLogo FROM dbo.Sirketler WHERE ID=@id", menu.AktifSirket.Id);
        var user = await source.Page("Kullanici", "SELECT ID,KullaniciAdi,AdiSoyadi FROM dbo.Kullanicilar WHERE ID=@id", menu.AktifKullanici.Id);

        foreach (var row in customerRows)
        {
            // With no balance rows the loop never runs, so Single is never called and a missing
            // header row goes unnoticed.
            row["SirketAdi"] = firm.Rows.Single()["Adi"];
            row["KullaniciAdi"] = user.Rows.Single()["AdiSoyadi"];
        }
        // The balance table's schema adds two string columns to StatusColumns to match the fields
        // stamped on each row above.
        return new("NewDataSet", "BankaHesaplari", "XtraReportBankaHesapDurumWeb",
        [
            firm,
            new("BankaHesaplari", BankBalanceReportStore.StatusColumns
                .Concat(
                [
                    new("SirketAdi", "string"),
                    new("KullaniciAdi", "string")
                ]).ToArray(), customerRows),
            user
        ]);
    }

    // Read the selected company's cheque list, with amounts written out in
    // Turkish words.
    public async Task<ReportDataSnapshot> Excel(ReportPrintFilter input, CustomerAccess access, CancellationToken ct = default)
    {
        var flags = await BooksBankFlags(ct);

        using var customer = menu.SirketBaglantisiOlustur();
        await customer.OpenAsync(ct);
        var store = new ChequeListReportStore(customer, menu.SirketNo, access, settings.CommandTimeoutSeconds, flags.Item1, flags.Item2);
        // A null configuration falls back to an empty one, so the converter is always given a
        // non-null configuration.
        return await store.Read(input, catalog, new ErpAmountWords(configuration ?? new ConfigurationBuilder().Build()).Turkish, ct);
    }
}
