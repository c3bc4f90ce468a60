/*
 * Builds print tables from code and checks that their names and columns match what
 * ReportDataCatalog gives for the report's module and type. It also checks that an accounting
 * report session names its data set and member in report-data.json as the matching print mode
 * does. Both tests get their catalogue and paths from real services, so a rename on either side
 * fails here.
 */
using System.Text.Json.Nodes;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Tests;

/// <summary>
/// The tables a print's code builds (below its SQL) meet the report catalogue's mode and the data
/// set schema the real Main's ReportDataCatalog reads.
/// </summary>
public class ReportPrintMeetTests
{
    [Fact]
    public async Task Customer_label_detailed_statement_and_receipt_rows_are_the_catalogue_tables()
    {
        ServerStartTests.Start(false, "test-key", out var services);
        // The catalogue comes from the started server's service provider, so it reads the same
        // schema the server does.
        var catalog = services.CreateScope().ServiceProvider.GetRequiredService<ReportDataCatalog>();
        var card = new Dictionary<string, object?> { ["Kodu"] = "120.01", ["Adi"] = "Ayşe", ["Aktif"] = true };
        var label = await new CustomerGuideReportStore(null!, "001", 30, new CustomerAccess(true, [], [], []), null).Label(card, default);
        var detailed = CustomerGuideReportProjection.Detailed(new("detailed", 1, new(2025, 1, 1), new(2025, 12, 31)), card,
            [new() { ["ID"] = 5, ["HareketModul"] = 3, ["HareketBelgeId"] = 9, ["Tarih"] = new DateTime(2025, 3, 1), ["Borc"] = 100m }], [new() { ["BelgeId"] = 9, ["MalzemeKodu"] = "M1", ["Miktar"] = 2m }]);
        // The customer label is checked against module 2, type 12 and the detailed statement
        // against module 2, type 8. Each table must carry the mode's member name, and the columns
        // the catalogue builds from the table's own rows must equal the table's columns.
        foreach (var (table, type) in new[] { (label, 12), (detailed, 8) })
        {
            var mode = ReportDataCatalog.Mode(2, type);
            Assert.Equal(mode.Member, table.Name);
            Assert.Equal(catalog.Table(mode.DataSet, table.Name, table.Rows).Columns, table.Columns);
        }
        // The cash receipt's row (CashDocumentStore.ReceiptData's select) with the amount in words AmountWords writes.
        string[] receipt = ["ID", "Tarih", "No", "BelgeNo", "Aciklama", "Tutar", "DovizTutar", "DovizTuru", "FisTuru", "KasaKodu", "KasaAdi", "KasaYetkiKodu", "CariKodu", "CariAdi", "YetkiKodu", "BolumKodu", "Tur", "TutarYazi"];
        // A row holding exactly the receipt's columns, all null, has to pass through the module 4,
        // type 3 table and come out as one row.
        Assert.Single(catalog.Table("CariTahsilatMakbuzu", ReportDataCatalog.Mode(4, 3).Member, [receipt.ToDictionary(k => k, k => (object?)null)]).Rows);
    }

    [Fact]
    public async Task Accounting_report_designer_names_its_data_as_the_mode_prints_it()
    {
        // Only the designer root setting is given, pointing at a fresh temporary folder where each
        // report session writes its files.
        var host = new WebReportDesignerHost(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Erp:ReportDesignerRoot"] = Directory.CreateTempSubdirectory().FullName }).Build(), null!, null!);
        var context = new AccountingVoucherContext(new BankContext("001", 1, 7, "Ayşe", new CustomerAccess(true, [], [], [])), false, false);
        foreach (var (name, mode) in AccountingVoucherService.ReportModes)
        {
            // The session result is turned into JSON only to read its id, which then locates the
            // session directory.
            var open = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(await AccountingVoucherService.ReportSession(host, context,
                new AccountingWorkspaceOpen(new AccountingReportFilter(name, new(2025, 1, 1), new(2025, 12, 31))), [], [new() { ["HesapKodu"] = "100.01", ["Borc"] = 1m }], default)))!;
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(host.Session((Guid)open["id"]!).Directory, "report-data.json")))!;
            var print = ReportDataCatalog.Mode(mode.Module, mode.Type);
            // The data set name, the data member and the first table's name must read as the print
            // mode's data set, member and member.
            Assert.Equal([print.DataSet, print.Member, print.Member], new[] { (string)data["DataSetName"]!, (string)data["DataMember"]!, (string)data["Tables"]![0]!["Name"]! });
        }
    }
}
