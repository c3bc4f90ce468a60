/*
 * Unit tests for the customer rules and report projections, each calling a static rule or
 * projection method with small hand-built rows and checking its output or its refusal. Small local
 * helpers build records or dictionaries, so each test shows only the values it varies. No test
 * needs a database or a running host, and the dates are fixed, so every expected figure can be
 * traced by hand from the inputs.
 */
using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

public class CustomerTests
{
    [Fact]
    public void AgingFifoLeavesOnlyThePositiveBalanceOpenInTheNewestBands()
    {
        // A balance of 300 over bands of 200, 400 and 500 leaves 200 and then 100 open, and the
        // third band at 0.
        Assert.Equal(new[] { 200m, 100m, 0m }, CustomerAgingAnalysisRules.Close("due-days", 300, [200, 400, 500], true));
        // A negative balance of -50 leaves every band at zero.
        Assert.Equal(new[] { 0m, 0m }, CustomerAgingAnalysisRules.Close("due-days", -50, [200, 400], true));
        // With the last argument false, the band amounts come back unchanged.
        Assert.Equal(new[] { 200m, 400m }, CustomerAgingAnalysisRules.Close("due-days", 300, [200, 400], false));
    }

    [Fact]
    public void AgingDetailCreditLineRemovesNothingFromLaterDebits()
    {
        // Each row's date and due date take their day from its id, and its open amount is also its
        // original amount.
        AgingDetailMovement Row(int id, decimal open) => new(id, new DateTime(2026, 1, id), new DateTime(2026, 2, id), "", "", "", "TL", open, open, 0, 0, 0);
        // The -50 row is a credit, and the rows run in date order.
        var lines = CustomerAgingDetailRules.Calculate([Row(1, -50), Row(2, 100), Row(3, 200)], 300, 250, new DateTime(2026, 3, 1), false, "date");
        // The credit line is not in the result, and the later debits keep their full 100 and 200.
        Assert.Equal([(2, 100m), (3, 200m)], lines.Select(l => (l.Id, l.OpenAmount)));
    }

    [Fact]
    public void ValorOfACreditBalanceUsesOnlyTheNewestCreditsThatCoverIt()
    {
        var today = new DateTime(2026, 3, 1);
        // Each helper row is a credit dated the given number of days from today.
        CustomerPortfolioMovement Credit(int id, int days, decimal credit) => new(id, 1, today.AddDays(days), null, 0, credit, 0, 0, "", "", 0, "", "");
        // 100 owed to the customer: 60 from 10 days ago, 40 of the 80 from 20 days ago → 14 days back.
        var (maturity, days, _) = CustomerPortfolioReportRules.Valor([Credit(1, -30, 500), Credit(2, -20, 80), Credit(3, -10, 60)], -100, today, false, 0);
        Assert.Equal((today.AddDays(-14), -14), (maturity, days));
    }

    [Fact]
    public void AgingBandsAndFilterFollowTheMode()
    {
        var today = new DateTime(2026, 12, 13);
        // The mode picks both the band kind and the filter: day bands carry MinDays and MaxDays,
        // while month bands carry From and Until dates.
        var days = CustomerAgingAnalysisRules.Bands("transaction-days", today);
        Assert.Equal((0, 30), (days[0].MinDays, days[0].MaxDays));
        Assert.Equal("future", CustomerAgingAnalysisRules.Bands("due-days", today)[0].Field);
        var months = CustomerAgingAnalysisRules.Bands("due-months", today);
        // With today on 13 December, the second month band starts on the 1st and ends on the 14th,
        // the day after today.
        Assert.Equal((new DateTime(2026, 12, 1), new DateTime(2026, 12, 14)), (months[1].From, months[1].Until));
        // An unknown mode is refused, and so is an unknown status on a valid mode.
        Assert.Throws<ArgumentException>(() => CustomerAgingAnalysisRules.Validate(new("weekly")));
        Assert.Throws<ArgumentException>(() => CustomerAgingAnalysisRules.Validate(new("due-days", Status: "passive")));
    }

    [Fact]
    public void LifecycleAverageCountsOnlyRowsWithBothDates()
    {
        var march = new DateTime(2026, 3, 1);
        // The gaps are 30 and 9 days, so the average is 19.5; the row with a null first date is
        // not counted.
        Assert.Equal(19.5m, CustomerLifecycleRules.AverageDays([(march.AddDays(30), march), (march.AddDays(9), march), (null, march)]));
        // An empty list gives 0, not a division error.
        Assert.Equal(0m, CustomerLifecycleRules.AverageDays([]));
    }

    [Fact]
    public void InspectionCreditsCloseTheEarliestDueDebitsFirst()
    {
        var today = new DateTime(2026, 12, 13);
        // There are two debits, 200 due in 10 days and 100 due 30 days ago, and one credit of 150.
        var account = CustomerInspectionRules.Calculate([
            new(1, today.AddDays(-40), "1", "", today.AddDays(10), 200, 0),
            new(2, today.AddDays(-60), "2", "", today.AddDays(-30), 100, 0),
            new(3, today.AddDays(-5), "3", "", today.AddDays(-5), 0, 150)], today);
        // The credit closes the 100 that is 30 days overdue first, then 50 of the 200. What stays
        // open is 150, all of it not yet due, so Overdue is 0.
        Assert.Equal((300m, 150m, 150m, 0m, 150m), (account.Debit, account.Credit, account.Balance, account.Overdue, account.NotDue));
        // The line balances run in input order: 200, then 200 + 100 = 300, then 300 − 150 = 150.
        Assert.Equal(new[] { 200m, 300m, 150m }, account.Lines.Select(l => l.Balance));
    }

    [Fact]
    public void CollectionPerformanceWeighsEachOpenDebitOnceFromItsDueOrDate()
    {
        // The helper gives a credit row type 1 and a debit row type 16, and sets the last amount
        // to debit plus credit.
        CustomerPortfolioMovement M(int id, DateTime date, DateTime? due, decimal debit, decimal credit) => new(id, 1, date, due, debit, credit, 1, 0, "", "", credit > 0 ? 1 : 16, "", "", debit + credit);
        var day = new DateTime(2026, 1, 10);
        // A debit without a due date counts from its own date: 9 days before the payment.
        var payment = M(10, day, null, 0, 100);
        // The debit with no due date is dated 9 days before the payment, so the average is -9.
        Assert.Equal(-9m, CustomerCollectionPerformanceRules.Calculate(payment, [M(1, day.AddDays(-9), null, 100, 0), payment], 3).AverageDays);
        // A debit later on the payment's day with a lower Id is earlier, and is matched once.
        payment = M(10, day, null, 0, 200);
        // The 200 payment meets a single 100 debit, so only 100 is matched.
        Assert.Equal(100m, CustomerCollectionPerformanceRules.Calculate(payment, [payment, M(5, day.AddHours(10), day.AddDays(10), 100, 0)], 3).Matched);
    }

    [Fact]
    public void PaymentLinkAmountTakesInvariantTextWithTwoDecimals()
    {
        // The surrounding spaces are trimmed, and the invariant-culture text 1250.50 parses to
        // 1250.5.
        Assert.Equal(1250.5m, CrmPaymentRules.Amount(" 1250.50 "));
        // Zero, a negative amount, three decimals, non-numeric text and null are all refused.
        foreach (var bad in new[] { "0", "-5", "12.345", "abc", null })
            Assert.Throws<CardRuleException>(() => CrmPaymentRules.Amount(bad));
    }

    [Fact]
    public void MapTreeKeepsCardsWhoseCardOrBranchMatches()
    {
        // In the helper, branch 0 stands for the card's own row; any other branch id is a branch
        // of that card.
        CustomerMapPoint P(int customer, int branch, string name, string city) => new(customer, branch, "C" + customer, name, "", city, "", null, null, 0, true, "");
        // The search text izmir is in lower case with no dotted I, and only customer 2's branch
        // has the city İZMİR.
        var rows = CustomerMapRules.Tree([P(1, 0, "Anka", "Ankara"), P(2, 0, "Boz", "Bursa"), P(2, 7, "Boz İzmir", "İZMİR"), P(1, 3, "Anka Şube", "Adana")], "izmir");
        // Customer 2 is kept because its branch matches. Customer 1 is dropped, since neither its
        // card nor its Adana branch matches.
        Assert.Equal(2, Assert.Single(rows).Card.CustomerId);
        // With an empty search both cards are kept, and customer 1's card holds branch 3 as its
        // only branch.
        Assert.Equal(3, Assert.Single(CustomerMapRules.Tree([P(1, 0, "A", ""), P(1, 3, "B", ""), P(2, 0, "C", "")], "")[0].Branches).BranchId);
        // A latitude without a longitude is refused.
        Assert.Throws<CardRuleException>(() => CustomerMapRules.Coordinates(41m, null));
    }

    [Fact]
    public void PivotLayoutNamesOnlyTheScreensFieldsOncePerList()
    {
        var fields = new HashSet<string> { "Kodu", "Adi", "Satis" };
        // Groups and values that name the screen's fields pass, and an extra title property does
        // not stop them.
        PivotLayoutRules.Validate(System.Text.Json.JsonDocument.Parse("""{"groups":["Kodu","Adi"],"values":["Satis"],"title":"x"}""").RootElement, fields);
        // The refused cases are a field the screen lacks, one field twice in values, and a root
        // that is an array rather than an object.
        foreach (var bad in new[] { """{"groups":["Tutar"]}""", """{"values":["Satis","Satis"]}""", """["Kodu"]""" })
            Assert.Throws<ArgumentException>(() => PivotLayoutRules.Validate(System.Text.Json.JsonDocument.Parse(bad).RootElement, fields));
    }

    [Fact]
    public void StatementCarriesTheEarlierMovementsAsOpeningAndRunsTheBalance()
    {
        var f = new CustomerStatementFilter(5, new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31));
        // The helper dates each movement that many days after 20 February, so day 0 is before
        // March and day 20 is 12 March.
        CustomerStatementMovement M(int id, int day, decimal debit, decimal credit) => new(id, new DateTime(2026, 2, 20).AddDays(day), "", "", "", debit, credit, "TRY", 0, 0, 0, 0);
        // The rows are passed out of order. The 100 debit before the range becomes the opening
        // balance.
        var result = CustomerStatementRules.Calculate(f, [M(3, 20, 0, 30), M(1, 0, 100, 0), M(2, 20, 10, 0)]);
        Assert.Equal((100m, 80m), (result.Opening, result.Closing));
        // Id 0 is the opening line. Ids 2 and 3 share a date and come back in id order, though 3
        // was passed first.
        Assert.Equal(new[] { 0, 2, 3 }, result.Items.Select(i => i.Id));
        // The running balance is 100, then 100 + 10 = 110, then 110 − 30 = 80, which is also the
        // closing balance.
        Assert.Equal(new[] { 100m, 110m, 80m }, result.Items.Select(i => i.Balance));
        // A zero customer, a From date after To, and an unknown visibility are each refused.
        foreach (var bad in new[] { f with { CustomerId = 0 }, f with { From = new DateOnly(2026, 4, 1) }, f with { Visibility = "secret" } })
            Assert.Throws<ArgumentException>(() => CustomerStatementRules.Validate(bad));
    }

    [Fact]
    public void GuideReportsCheckTheirModeAndSumTheReconciliationAndBaBs()
    {
        var f = new CustomerGuideReportFilter("babs", 7, new DateOnly(2026, 1, 1), new DateOnly(2026, 1, 31), Year: 2026, Month: 1, Minimum: 5000m);
        CustomerGuideReportRules.Validate(f);
        // The refused cases are a mode that is not one of the guide reports, month 13, a negative
        // minimum, and a To date before From.
        foreach (var bad in new[] { f with { Mode = "aging" }, f with { Month = 13 }, f with { Minimum = -1 }, f with { To = new DateOnly(2025, 12, 1) } })
            Assert.Throws<ArgumentException>(() => CustomerGuideReportRules.Validate(bad));
        var card = new Dictionary<string, object?> { ["Kodu"] = "120.001", ["Adi"] = "Anka" };
        Dictionary<string, object?> R(int type, decimal net, decimal debit = 0, decimal credit = 0) => new() { ["Turu"] = type, ["Net"] = net, ["Borc"] = debit, ["Alacak"] = credit };
        var reconciliation = CustomerGuideReportRules.Reconciliation(card, [R(0, 0, 100), R(0, 0, 0, 130)], f.To, "u");
        // The debit is 100 and the credit 130, so the balance is 30 on the Alacak side.
        Assert.Equal((30m, "Alacak"), (reconciliation["Bakiye"], reconciliation["BakiyeTuru"]));
        var babs = CustomerGuideReportRules.BaBs(card, [R(3, 4000), R(7, 2000), R(1, 4999)], f, "u")!;
        // The type 3 and type 7 rows total 6000 and count as two Bs rows, clearing the 5000
        // minimum though each is below it alone. The 4999 row does not reach Ba.
        Assert.Equal((0, 0m, 2, 6000m), (babs["BaAdet"], babs["BaTutar"], babs["BsAdet"], babs["BsTutar"]));
        // A card whose only row is 100 gives null.
        Assert.Null(CustomerGuideReportRules.BaBs(card, [R(3, 100)], f, "u"));
    }

    [Fact]
    public void MovementListingStartsWithTheBalanceBroughtForward()
    {
        var f = new CustomerGuideReportFilter("movements", 7, new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31));
        Dictionary<string, object?> M(int day, decimal debit, decimal credit) => new() { ["Tarih"] = new DateTime(2026, 3, 1).AddDays(day), ["Turu"] = 1, ["Borc"] = debit, ["Alacak"] = credit };
        // The first movement is 5 days before the range; the other two fall inside it.
        var table = CustomerGuideReportProjection.MovementListing(f, [M(-5, 50, 0), M(2, 0, 20), M(3, 5, 0)], true);
        Assert.Equal(("Devir", 50m), (table.Rows[0]["Tur"], table.Rows[0]["Bakiye"]));
        // The balance runs from 50 brought forward: minus 20 gives 30, plus 5 gives 35.
        Assert.Equal(new object?[] { 50m, 30m, 35m }, table.Rows.Select(r => r["Bakiye"]));
        // A card with movements only before the range gives no rows.
        Assert.Empty(CustomerGuideReportProjection.MovementListing(f, [M(-5, 50, 0)], true).Rows);
        // With IncludeUnmoved set, that card keeps its single brought-forward row.
        Assert.Single(CustomerGuideReportProjection.MovementListing(f with { IncludeUnmoved = true }, [M(-5, 50, 0)], true).Rows);
    }

    [Fact]
    public void RiskRecalculationKeepsTheLinesIdNotesAndPrintState()
    {
        var now = new DateTime(2026, 12, 13);
        var saved = new RiskAnalysisLine(9, 4, "C4", "Ada", 1, 1000, 500, 0, 0, 0, 500, 500, now.AddDays(-3), "s", "y", "k", true, now.AddDays(-2), "Ali");
        // The fresh line has id 0 and none of the notes or print state. Its remaining limit comes
        // from Remaining(1000, 1200).
        var fresh = new RiskAnalysisLine(0, 4, "C4", "Ada", 1, 1000, 1200, 0, 0, 0, 1200, RiskAnalysisRules.Remaining(1000, 1200), now);
        var merged = RiskAnalysisRules.Merge(saved, fresh);
        // The merged line keeps the saved id 9, the manager note and the printed flag, and takes
        // the fresh 1200 risk and the −200 remaining limit.
        Assert.Equal((9, "y", true, 1200m, -200m), (merged.Id, merged.YoneticiNotu, merged.RiskAnalizFormuYazildi, merged.ToplamRisk, merged.KalanLimit));
        // With no saved line, the fresh instance itself is returned.
        Assert.Same(fresh, RiskAnalysisRules.Merge(null, fresh));
    }

    [Fact]
    public void BlacklistReasonsFollowTheStatusBeforeTheDueDate()
    {
        var today = new DateTime(2026, 3, 16); var p = new CustomerBlacklistPolicy(Cheques: true);
        // An unpaid cheque with status 4, due today, gives a reason.
        Assert.Equal("Çek: karşılığı yok", CustomerBlacklistRules.Reason(p, new(false, 4, today, 100, 0), today));
        // The same cheque becomes reasonless with status 8 and an older due date, or when fully
        // paid, or when the first argument is true.
        Assert.Null(CustomerBlacklistRules.Reason(p, new(false, 8, new DateTime(2026, 1, 1), 100, 0), today));
        Assert.Null(CustomerBlacklistRules.Reason(p, new(false, 4, today, 100, 100), today));
        Assert.Null(CustomerBlacklistRules.Reason(p, new(true, 4, today, 100, 0), today));
        // A status 1 cheque due on 1 March is 15 days old on 16 March, which reaches the 15-day
        // limit.
        Assert.Equal("Çek: 15 gün sınırına ulaşan ödenmemiş vade", CustomerBlacklistRules.Reason(p, new(false, 1, new DateTime(2026, 3, 1), 100, 0), today));
        // A zero amount due today is not overdue.
        Assert.False(CustomerBlacklistRules.Overdue(today, 0, today));
        Assert.True(CustomerBlacklistRules.MaterialVoucherBlocked(6) && !CustomerBlacklistRules.MaterialVoucherBlocked(12));
    }

    [Fact]
    public void PivotXmlImportKeepsTheScreensVisibleFieldsInAreaOrder()
    {
        // The helper builds one serialized pivot field with its area, its index within the area,
        // and whether it is visible.
        string F(string name, string area, int index, bool visible = true) => $"""<property name="Item"><property name="FieldName">{name}</property><property name="Area">{area}</property><property name="AreaIndex">{index}</property><property name="Visible">{(visible ? "true" : "false")}</property></property>""";
        var xml = $"""<XtraSerializer version="1.0" application="PivotGrid"><property name="Fields">{F("Adi", "RowArea", 1)}{F("Kodu", "RowArea", 0)}{F("Satis", "DataArea", 0)}{F("Gizli", "RowArea", 2)}{F("Iade", "DataArea", 1, false)}</property></XtraSerializer>""";
        // The screen knows four fields. Gizli is not among them, and Iade is hidden.
        var layout = Allevik.Platform.Server.DynamicSalesService.ParseXml(xml, new HashSet<string> { "Kodu", "Adi", "Satis", "Iade" });
        // The row area fields are ordered by AreaIndex, so Kodu (0) comes before Adi (1) whatever
        // the XML order, and the unknown Gizli is dropped.
        Assert.Equal(new[] { "Kodu", "Adi" }, layout["groups"]);
        // The hidden Iade is left out of values.
        Assert.Equal(new[] { "Satis" }, layout["values"]);
        // XML without the serializer's field list is refused.
        Assert.Throws<ArgumentException>(() => Allevik.Platform.Server.DynamicSalesService.ParseXml("<Layout/>", new HashSet<string>()));
    }

    [Fact]
    public void PrintFiltersMapOnlyTheirOwnReportsModes()
    {
        var f = new ReportPrintFilter(2, 1, From: new DateOnly(2026, 1, 1), To: new DateOnly(2026, 1, 31), CustomerId: 4);
        // The statement report's filter carries the print filter's customer id over.
        Assert.Equal(4, CustomerStatementReportRules.Filter(f).CustomerId);
        // A print filter for another document id is refused.
        Assert.Throws<ArgumentException>(() => CustomerStatementReportRules.Filter(f with { DocumentId = 3 }));
        // The four argument sets give the four labels; a null fourth argument gives the third, and
        // the set ending in 25 gives an empty string.
        Assert.Equal(("Bloke", "Serbest", "Kontrol Edilmedi", ""), (CustomerStatementReportRules.Blocked(true, 3, 21, 2, true), CustomerStatementReportRules.Blocked(true, 3, 22, 2, false),
            CustomerStatementReportRules.Blocked(true, 3, 24, null, false), CustomerStatementReportRules.Blocked(true, 3, 25, 1, true)));
        // Type 3 maps to the guide report's reconciliation mode.
        Assert.Equal("reconciliation", Allevik.Platform.Server.CustomerGuideReportService.Filter(f with { Type = 3 }).Mode);
        // An unknown type is refused, and so is type 3 combined with PendingOnly.
        Assert.Throws<ArgumentException>(() => Allevik.Platform.Server.CustomerGuideReportService.Filter(f with { Type = 9 }));
        Assert.Throws<ArgumentException>(() => Allevik.Platform.Server.CustomerGuideReportService.Filter(f with { Type = 3, PendingOnly = true }));
    }
}
