using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Tests;

/// <summary>
/// The trial-balance prints (11/2, 11/8): the rows the trial balance screen builds, below its SQL,
/// are the catalogue's table, and the real Main's ReportSnapshotReader routes the modes to them
/// rather than to the single accounting voucher print.
/// </summary>
public class TrialBalancePrintTests
{
    [Fact]
    public void Trial_rows_are_the_catalogue_table_of_both_modes()
    {
        ServerStartTests.Start(false, "test-key", out var services);
        var catalog = services.CreateScope().ServiceProvider.GetRequiredService<ReportDataCatalog>();
        var rows = AccountingVoucherService.TrialRows([new() { ["HesapKodu"] = "100.01", ["HesapAdi"] = "Kasa", ["Borc"] = 150m, ["Alacak"] = 40m, ["FisNo"] = "1" },
            new() { ["HesapKodu"] = "100.01", ["HesapAdi"] = "Kasa", ["Borc"] = null, ["Alacak"] = 10m }], 0);
        Assert.Equal(100m, Assert.Single(rows)["Bakiye"]);
        foreach (var type in new[] { 2, 8 })
        {
            var mode = ReportDataCatalog.Mode(11, type);
            Assert.Equal("MuhasebeBorcAlacakToplamiMizan", mode.Member);
            Assert.Equal(["HesapKodu", "HesapAdi", "Borc", "Alacak", "Bakiye"], catalog.Table(mode.DataSet, mode.Member, rows).Columns.Select(c => c.Name));
        }
    }

    [Fact]
    public async Task Trial_modes_leave_the_single_voucher_path()
    {
        ServerStartTests.Start(false, "test-key", out var services);
        var reader = services.CreateScope().ServiceProvider.GetRequiredService<ReportSnapshotReader>();
        ReportPrintFilter Filter(int type, int document = 0) => new(11, type, From: new(2025, 1, 1), To: new(2025, 12, 31), DocumentId: document);
        // A voucher id is no trial-balance filter.
        Assert.Equal("Mizan için tarih aralığı ve belge görünümü (tümü veya normal) seçin.", (await Assert.ThrowsAsync<ArgumentException>(() => reader.Demand(Filter(2, 5), default))).Message);
        // Without a database the accounting context answers as the demo.
        foreach (var type in new[] { 2, 8 })
            Assert.Equal(409, (await Assert.ThrowsAsync<CardRuleException>(() => reader.Read(Filter(type), default))).Status);
    }
}
