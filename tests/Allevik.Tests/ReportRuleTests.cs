/*
 * Checks report rules that need no server: the budget income months, service report codes and
 * ranges, export cost sharing and voucher parsing, and removal of data sources from mail Snap
 * designs. Each test builds its inputs in memory and asserts on the returned values or on the
 * exceptions thrown for bad input.
 */
using System.Text;
using Allevik.Platform.Application;
using Allevik.Platform.Application.IncomeStatement;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class ReportRuleTests
{
    [Fact]
    public void BudgetIncomeMonthsTakeSalesLessCostPlusChosenProjectsLines()
    {
        // Only March carries figures. The flag-set run below gets gross profit 300 as 1000 less
        // 100 less 600; the flag-clear run gets 900 by dropping the 600.
        var months = Enumerable.Range(1, 12).Select(m => new IncomeMonth(m, m == 3 ? 1000 : 0, m == 3 ? 100 : 0, m == 3 ? 600 : 0)).ToArray();
        var snapshot = new IncomeSnapshot([new IncomeProject(7, "P7", "Proje")], months);
        BudgetIncomeJournal Line(string code, decimal? debit, decimal? credit, int? project) => new(code, new DateTime(2025, 3, 10), debit, credit, 0, project);
        // 649 is other income, 770 an expense; 100 (cash) counts for neither; project 8 is not chosen.
        var journals = new[] { Line("649.01", null, 50, 7), Line("770.01", 80, null, 7), Line("100.01", 999, null, 7), Line("770.02", 500, null, 8) };
        // Index 2 is March in the zero-based month array. Total income 270 is 300 gross profit
        // plus 50 other income less 80 expenses, with the cash line and project 8 left out.
        var march = new BudgetIncomeCalculation(new BudgetIncomeFilter(2025, [], [], true, [7]), journals, snapshot, CancellationToken.None).Calculate()[2];
        Assert.Equal(("Mart", 300m, 50m, 80m, 270m), (march.Name, march.GrossProfit, march.OtherIncome, march.Expenses, march.TotalIncome));
        // Without cost the gross profit keeps the cost of sales; every project counts with AllProjects.
        var all = new BudgetIncomeCalculation(new BudgetIncomeFilter(2025, [], [], false, [7], true), journals, snapshot, CancellationToken.None).Calculate()[2];
        // With every project counted, expenses reach 580: the 80 from project 7 plus the 500 from
        // project 8.
        Assert.Equal((900m, 580m), (all.GrossProfit, all.Expenses));
        // A project chosen twice is refused, and so is a year as early as 1700.
        Assert.Throws<ArgumentException>(() => new BudgetIncomeFilter(2025, [], [], true, [7, 7]).Validate());
        Assert.Throws<ArgumentException>(() => new BudgetIncomeFilter(1700, [], [], true, []).Validate());
    }

    [Fact]
    public void ServiceReportsKnowTheirCodesAndRefuseBadRanges()
    {
        // Service reports are looked up by code, and an unknown code throws rather than returning
        // nothing.
        Assert.Equal("Siparisler", ServiceReportRules.Get("2-3-15").Table);
        Assert.Throws<ArgumentException>(() => ServiceReportRules.Get("2-3-99"));
        var day = new DateOnly(2025, 5, 1);
        ServiceReportRules.Validate(new ServiceReportRequest("2-3-14", day, day, [], []));
        // An end date before the start date is refused, and so is a whitespace-only entry in the
        // first list.
        Assert.Throws<ArgumentException>(() => ServiceReportRules.Validate(new ServiceReportRequest("2-3-14", day, day.AddDays(-1), [], [])));
        Assert.Throws<ArgumentException>(() => ServiceReportRules.Validate(new ServiceReportRequest("2-3-14", day, day, [" "], [])));
    }

    [Fact]
    public void ExportCostsSpreadByTheKeyAndTheLastLineTakesTheRest()
    {
        ExportCostLine[] lines = [new(1, 100, 1, 10, 0), new(2, 100, 1, 10, 0), new(3, 100, 1, 10, 0)];
        var shares = ExportVouchers.Allocate(100, lines, "weight");
        // 100 over three equal lines gives 33.33333 each at five decimals; the last line takes 100
        // less 66.66666, which is 33.33334, so the shares add up to exactly 100.
        Assert.Equal([33.33333m, 33.33333m, 33.33334m], shares.Select(s => s.Share));
        // The volume key is refused for these lines, and an unknown key is refused too.
        Assert.Throws<ArgumentException>(() => ExportVouchers.Allocate(100, lines, "volume"));
        Assert.Throws<ArgumentException>(() => ExportVouchers.Allocate(100, lines, "colour"));
    }

    [Fact]
    public void ExportVoucherParseFillsTodayAndRefusesBlankRequiredOrUnknownFields()
    {
        var today = new DateTime(2025, 6, 2);
        // No date is given, so Tarih takes the passed-in day. Text values become int and decimal,
        // and YonetimOnayi, also absent, comes back false.
        var values = ExportVouchers.Parse(new ExportVoucherWrite("s", 0, "v", new() { ["No"] = "IH-1", ["CariId"] = "5", ["NavlunTutari"] = "12.5" }), today);
        Assert.Equal((today, 5, 12.5m, false), ((DateTime)values["Tarih"]!, (int)values["CariId"]!, (decimal)values["NavlunTutari"]!, (bool)values["YonetimOnayi"]!));
        // The error for a missing No names the field by its label, not its key.
        Assert.Contains("Fiş No", Assert.Throws<ArgumentException>(() => ExportVouchers.Parse(new ExportVoucherWrite("s", 0, "v", new() { ["CariId"] = "5" }), today)).Message);
        Assert.Throws<ArgumentException>(() => ExportVouchers.Parse(new ExportVoucherWrite("s", 0, "v", new() { ["No"] = "1", ["CariId"] = "5", ["Sil"] = "1" }), today));
    }

    [Fact]
    public void MailSnapDesignsLoseTheirEmbeddedDataSources()
    {
        var design = Encoding.UTF8.GetBytes("<SnapDocument Version=\"1\"><DataSource Kind=\"Sql\" Name=\"erp\" /><Text>Merhaba</Text></SnapDocument>");
        var scoped = Encoding.UTF8.GetString(MailSnapLayout.Scoped(design));
        Assert.DoesNotContain("DataSource", scoped);
        Assert.Contains("Merhaba", scoped);
        // Bytes starting with the zip signature are refused with status 409 rather than being
        // treated as XML.
        Assert.Equal(409, Assert.Throws<CardRuleException>(() => MailSnapLayout.Scoped(Encoding.UTF8.GetBytes("PK\u0003\u0004"))).Status);
    }
}
