using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

public class A2CustomerTests
{
    [Fact]
    public void AgingFifoLeavesOnlyThePositiveBalanceOpenInTheNewestBands()
    {
        Assert.Equal(new[] { 200m, 100m, 0m }, CustomerAgingAnalysisRules.Close("due-days", 300, [200, 400, 500], true));
        Assert.Equal(new[] { 0m, 0m }, CustomerAgingAnalysisRules.Close("due-days", -50, [200, 400], true));
        Assert.Equal(new[] { 200m, 400m }, CustomerAgingAnalysisRules.Close("due-days", 300, [200, 400], false));
    }

    [Fact]
    public void AgingBandsAndFilterFollowTheMode()
    {
        var today = new DateTime(2026, 12, 13);
        var days = CustomerAgingAnalysisRules.Bands("transaction-days", today);
        Assert.Equal((0, 30), (days[0].MinDays, days[0].MaxDays));
        Assert.Equal("future", CustomerAgingAnalysisRules.Bands("due-days", today)[0].Field);
        var months = CustomerAgingAnalysisRules.Bands("due-months", today);
        Assert.Equal((new DateTime(2026, 12, 1), new DateTime(2026, 12, 14)), (months[1].From, months[1].Until));
        Assert.Throws<ArgumentException>(() => CustomerAgingAnalysisRules.Validate(new("weekly")));
        Assert.Throws<ArgumentException>(() => CustomerAgingAnalysisRules.Validate(new("due-days", Status: "passive")));
    }

    [Fact]
    public void LifecycleAverageCountsOnlyRowsWithBothDates()
    {
        var march = new DateTime(2026, 3, 1);
        Assert.Equal(19.5m, CustomerLifecycleRules.AverageDays([(march.AddDays(30), march), (march.AddDays(9), march), (null, march)]));
        Assert.Equal(0m, CustomerLifecycleRules.AverageDays([]));
    }

    [Fact]
    public void InspectionCreditsCloseTheEarliestDueDebitsFirst()
    {
        var today = new DateTime(2026, 12, 13);
        var account = CustomerInspectionRules.Calculate([
            new(1, today.AddDays(-40), "1", "", today.AddDays(10), 200, 0),
            new(2, today.AddDays(-60), "2", "", today.AddDays(-30), 100, 0),
            new(3, today.AddDays(-5), "3", "", today.AddDays(-5), 0, 150)], today);
        Assert.Equal((300m, 150m, 150m, 0m, 150m), (account.Debit, account.Credit, account.Balance, account.Overdue, account.NotDue));
        Assert.Equal(new[] { 200m, 300m, 150m }, account.Lines.Select(l => l.Balance));
    }

    [Fact]
    public void PaymentLinkAmountTakesInvariantTextWithTwoDecimals()
    {
        Assert.Equal(1250.5m, CrmPaymentRules.Amount(" 1250.50 "));
        foreach (var bad in new[] { "0", "-5", "12.345", "abc", null })
            Assert.Throws<CardRuleException>(() => CrmPaymentRules.Amount(bad));
    }

    [Fact]
    public void MapTreeKeepsCardsWhoseCardOrBranchMatches()
    {
        CustomerMapPoint P(int customer, int branch, string name, string city) => new(customer, branch, "C" + customer, name, "", city, "", null, null, 0, true, "");
        var rows = CustomerMapRules.Tree([P(1, 0, "Anka", "Ankara"), P(2, 0, "Boz", "Bursa"), P(2, 7, "Boz İzmir", "İZMİR"), P(1, 3, "Anka Şube", "Adana")], "izmir");
        Assert.Equal(2, Assert.Single(rows).Card.CustomerId);
        Assert.Equal(3, Assert.Single(CustomerMapRules.Tree([P(1, 0, "A", ""), P(1, 3, "B", ""), P(2, 0, "C", "")], "")[0].Branches).BranchId);
        Assert.Throws<CardRuleException>(() => CustomerMapRules.Coordinates(41m, null));
    }

    [Fact]
    public void PivotLayoutNamesOnlyTheScreensFieldsOncePerList()
    {
        var fields = new HashSet<string> { "Kodu", "Adi", "Satis" };
        PivotLayoutRules.Validate(System.Text.Json.JsonDocument.Parse("""{"groups":["Kodu","Adi"],"values":["Satis"],"title":"x"}""").RootElement, fields);
        foreach (var bad in new[] { """{"groups":["Tutar"]}""", """{"values":["Satis","Satis"]}""", """["Kodu"]""" })
            Assert.Throws<ArgumentException>(() => PivotLayoutRules.Validate(System.Text.Json.JsonDocument.Parse(bad).RootElement, fields));
    }
}
