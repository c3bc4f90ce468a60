using Allevik.Platform.Application;
using Allevik.Platform.Application.PersonnelPayroll;
using Allevik.Platform.Application.PersonnelPayrollModel;
using Xunit;

namespace Allevik.Tests;

public class ApplicationRulesTests
{
    static InvoiceLineInput Line(decimal quantity, decimal price, decimal vat, decimal discount = 0) =>
        new(0, 1, "Adet", quantity, price, vat, [discount, 0, 0, 0, 0, 0]);

    static InvoiceEditInput Invoice(decimal generalDiscount, bool vatIncluded, params InvoiceLineInput[] lines) =>
        new("sales", 0, "", 8, "F1", new DateTime(2025, 1, 10), 1, "01", 1, 0, new DateTime(2025, 2, 10), "", "", "", "", "", generalDiscount, vatIncluded, lines, "s", "manual", 0);

    [Fact]
    public void InvoiceDiscountsCompoundBeforeVatAndTotalsRoundToKurus()
    {
        // 2 × 100, 10% line discount, then 5% general discount: 180 → 171 net, 34.2 VAT.
        var amounts = InvoiceCalculations.Calculate(Invoice(5, false, Line(2, 100, 20, 10), Line(1, 10.005m, 10)));
        Assert.Equal(210.01m, amounts.Gross);
        Assert.Equal(20m, amounts.Discount);
        Assert.Equal(9.5m, amounts.GeneralDiscount);
        Assert.Equal(171m, amounts.Lines[0].Net);
        Assert.Equal(34.2m, amounts.Lines[0].Tax);
        Assert.Equal(new[] { 10m, 20m }, amounts.VatGroups.Select(g => g.Rate));
        Assert.Equal(Math.Round(amounts.Lines.Sum(l => l.Total), 2, MidpointRounding.AwayFromZero), amounts.Total);
        // A VAT-included price is reduced to its net price first: 120 at 20% is 100.
        Assert.Equal(100m, InvoiceCalculations.Calculate(Invoice(0, true, Line(1, 120, 20))).Net);
    }

    [Fact]
    public void InvoiceWithholdingExtraTaxAndEnteredTotal()
    {
        var withheld = Line(1, 100, 20) with { Extra = new(0, 0, 0, "602", 5, 10, "", "", "", "", "", "", "", "", 0) };
        var amounts = InvoiceCalculations.Calculate(Invoice(0, false, withheld));
        Assert.Equal((10m, 10m, 110m), (amounts.Withholding, amounts.Tax, amounts.Total));
        // An extra tax raises the total and carries its own VAT; a stopaj one is withheld instead.
        var extra = InvoiceCalculations.Calculate(Invoice(0, false, Line(1, 100, 0) with { ExtraTax = new("4071", 10, 20) }));
        Assert.Equal((10m, 2m, 112m), (extra.ExtraTax, extra.Tax, extra.Total));
        var stopaj = InvoiceCalculations.Calculate(Invoice(0, false, Line(1, 100, 0) with { ExtraTax = new("GV", 10, 0, true) }));
        Assert.Equal((10m, 90m), (stopaj.StopajTax, stopaj.Total));
        // An entered total works back to the net and the unit price: 236 at 18% for 2 gives 200 and 100.
        var reverse = InvoiceCalculations.Calculate(Invoice(0, false, Line(2, 0, 18) with { EnteredTotal = 236 }));
        Assert.Equal((200m, 236m), (reverse.Net, reverse.Total));
        Assert.Equal(100m, InvoicePriceInput.WithoutVat(Invoice(0, false, Line(2, 0, 18) with { EnteredTotal = 236 })).Lines[0].Price);
    }

    [Fact]
    public void InvoiceRejectsBadKindLinesCurrencyAndOverflow()
    {
        Assert.Throws<ArgumentException>(() => InvoiceCalculations.Calculate(Invoice(0, false, Line(1, 100, 20)) with { Kind = "orders" }));
        Assert.Throws<ArgumentException>(() => InvoiceCalculations.Calculate(Invoice(0, false, Line(0, 100, 20))));
        Assert.Throws<ArgumentException>(() => InvoiceCalculations.Calculate(Invoice(0, false, Line(1, 100, 20)) with { Currency = new(2, 0) }));
        Assert.Throws<ArgumentException>(() => InvoiceCalculations.Calculate(Invoice(0, false, Line(decimal.MaxValue, decimal.MaxValue, 20))));
    }

    [Fact]
    public void PayrollMinimumWageAndGrossNetConversion()
    {
        var snapshot = new Erp_EntitiyEntities { Company = "01", Personel = [new Personel { PersonelId = 1 }] };
        // Gross-based monthly minimum 33030 per day is 33030 / 30; the net estimate takes off 14% + 1%.
        Assert.Equal(1101m, PersonnelPayrollRules.Minimum(snapshot, 0, 1, 1));
        Assert.Equal(28075.5m, PersonnelPayrollRules.Minimum(snapshot, 0, 0, 0));
        // The payroll engine gives the same net for the minimum wage: its income and stamp tax are exempt.
        Assert.Equal(28075.5m, PersonnelPayrollRules.Minimum(snapshot, 1, 0, 0));
        Assert.Throws<ArgumentException>(() => PersonnelPayrollRules.Minimum(snapshot, 0, 2, 0));
        // 50000 gross in January: 7000 insurance, 500 unemployment, income tax above the exempt part, stamp tax on 16970.
        var net = PersonnelPayrollRules.ConvertSalary(snapshot, 1, 50000, 0, 1, 2025);
        Assert.Equal(40207.52m, net);
        Assert.InRange(PersonnelPayrollRules.ConvertSalary(snapshot, 1, net, 1, 1, 2025), 49999.99m, 50000.01m);
        Assert.Throws<ArgumentException>(() => PersonnelPayrollRules.ConvertSalary(snapshot, 1, 1, 3, 1, 2025));
    }

    [Fact]
    public void CustomerSimulationAveragesDuesAndAllocatesInOrder()
    {
        var today = new DateTime(2025, 3, 1);
        var rows = new CustomerSimulationRow[] { new(1, today, "A", "", today.AddDays(20), "100", "C1", true), new(2, today, "B", "", today.AddDays(40), "80", "C1", true), new(3, today, "C", "", null, "50", "C1", true) };
        var result = CustomerSimulationRules.Calculate(new(true, today, rows, [new("100", today.AddDays(10)), new("300", today.AddDays(30))]));
        Assert.Equal(25, result.PaymentDays);
        Assert.Equal(230, result.SelectedTotal);
        var allocated = CustomerSimulationRules.Calculate(new(true, today, rows, [new("150", today)], true));
        Assert.Equal(new[] { "100", "50", "0" }, allocated.Rows.Select(r => r.ClosingAmount));
        Assert.False(allocated.Rows[2].Included);
        var bad = Assert.Throws<CardRuleException>(() => CustomerSimulationRules.Calculate(new(true, today, rows, [new("1,5", today)])));
        Assert.Equal(400, bad.Status);
        // The average due date of maturities carries the monthly interest: 1000 at 60 days and 2% gives 40.
        var maturity = CustomerMaturityRules.Calculate(new(today, [new("1000", today.AddDays(60))]), 2);
        Assert.Equal((60d, 40d), (maturity.AverageDays!.Value, maturity.Interest!.Value));
        // Mixed signs can push the average past the calendar.
        Assert.Throws<CardRuleException>(() => CustomerMaturityRules.Calculate(new(today, [new("2000", DateTime.MaxValue), new("-1000", today)]), null));
    }

    [Fact]
    public void StockCostValuesTheStockAtTheLatestReceipts()
    {
        MaterialCostMovement Move(int id, int day, int direction, decimal quantity, decimal net) =>
            new(id, new DateTime(2025, 1, day), direction, direction > 0 ? 1 : 8, quantity, net, null, null, null, null, null, null, null, null, "01");
        var moves = new[] { Move(1, 1, 1, 10, 20), Move(2, 2, 1, 10, 30), Move(3, 3, -1, 5, 0) };
        var summary = MaterialMovementCalculations.Calculate(moves, new DateTime(2025, 1, 10));
        // 15 on hand: 10 at 3 and 5 at 2 give 40.
        Assert.Equal(15m, summary.Balance);
        Assert.Equal(40m / 15m, summary.Fifo);
        // A stored unit cost wins over the total divided by quantity; income lowers the cost.
        Assert.Equal(2m + 0.5m - 0.25m, MaterialMovementCalculations.UnitCost(Move(4, 4, 1, 4, 8) with { WarehouseUnitCost = 0.5m, WarehouseCost = 100, Income = 1 }));
        Assert.Equal(0m, MaterialMovementCalculations.UnitCost(Move(5, 5, 1, 0, 8)));
    }

    [Fact]
    public void BankLiveMatchingSuggestsOnlyUniqueCustomersAndSignedAmounts()
    {
        Assert.Equal(7, BankLiveMatchingRules.SuggestCustomer([5, 7], [7]));
        Assert.Equal(0, BankLiveMatchingRules.SuggestCustomer([5, 7], [8, 9]));
        Assert.True(BankLiveMatchingRules.SameAmount(-100.004m, 0, 100, 0, false, 0));
        Assert.False(BankLiveMatchingRules.SameAmount(100, 0, 100, 0, false, 0));
        Assert.False(BankLiveMatchingRules.SameAmount(100, 100, 0, 0, false, 1));
        Assert.Equal("TRY", BankLiveMatchingRules.NormalizeCurrency(" ytl "));
        // A Wednesday without its own quote takes Tuesday's buying rate, not the later Friday's.
        Assert.Equal(30m, BankLiveDirectoryRules.BuyingRate(new DateTime(2024, 1, 3), 2, false, [new(2, new DateTime(2024, 1, 2), 30, 31), new(2, new DateTime(2024, 1, 5), 35, 36)]));
        // Bank fees come with a dot as the decimal separator.
        var receipt = BankLiveReceiptRules.Build(new() { TutarEksiArti = -100m, ParaBirimi = "TRY", Bsmv = "12.50" }, null!, null!, null!, null!, _ => "");
        Assert.Equal("12,50 TL", receipt.Bsmv);
        // A catalog code sent in lower case with spaces still finds its currency.
        Assert.Equal((short)6, BankLiveBulkRules.CanliParaBirimindenDovizTuru(new([new(6, 6, "CHF")]), " chf "));
    }

    [Fact]
    public void PurchaseDisputeBlocksOnlyDifferencesAboveTolerance()
    {
        var options = new PurchaseDisputeOptions(1, 2, 0);
        // 12 invoiced against 10 accepted at 5 is a quantity difference of 10 on a basis of 50.
        var line = PurchaseDisputeRules.Order(1, 1, null, 1, true, 10, 12, 5, 5, 10, options);
        Assert.Equal((1, true, 10m), (line.Status, line.Exceeded, line.QuantityDifference));
        var decision = PurchaseDisputeRules.Decide([line], null, false, 0, 0, false);
        Assert.True(decision.Blocked);
        // Released before with the same differences: the release holds.
        Assert.Equal(2, PurchaseDisputeRules.Decide([line], 2, false, 10, 0, false).Status);
        Assert.Equal(3, PurchaseDisputeRules.Decide([], null, false, 0, 0, false).Status);
    }

    [Fact]
    public void OrderBottleneckGivesStockFirstToTheEarliestDelivery()
    {
        var data = new OrderBottleneckRules.Snapshot();
        data.Basliklar.Add(new() { SiparisId = 1, No = "S1", Termin = new DateTime(2025, 1, 5) });
        data.Basliklar.Add(new() { SiparisId = 2, No = "S2", Termin = new DateTime(2025, 1, 20) });
        data.Kalemler.Add(new() { DetayId = 11, SiparisId = 1, MalzemeId = 7, Bekleyen = 6, Baglantilar = [] });
        data.Kalemler.Add(new() { DetayId = 21, SiparisId = 2, MalzemeId = 7, Bekleyen = 6, Baglantilar = [] });
        data.Malzemeler[7] = new() { MalzemeId = 7, Kodu = "M7" };
        data.Stok[7] = 10;
        var rows = OrderBottleneckRules.Calculate(data, new DateTime(2025, 1, 10));
        // The earlier line takes 6 and waits only for shipment (5 days late); the later one is 2 short.
        var first = rows.Single(r => r.SiparisDetayId == 11);
        Assert.Equal((SiparisDarbogazEngel.BekleyenSevkiyat, 5, 6m), (first.EngelKodu, first.GecikmeGunu, first.AyrilanStok));
        var second = rows.Single(r => r.SiparisDetayId == 21);
        Assert.Equal((SiparisDarbogazEngel.StokEksikligi, 4m, 2m), (second.EngelKodu, second.AyrilanStok, second.EksikMiktar));
    }

    [Fact]
    public void RelatedClosingPairsDebitsAndCreditsOldestFirst()
    {
        AutomaticClosingMovement Move(int id, decimal debit, decimal credit, int day, bool blocked = false) =>
            new(id, debit, credit, debit + credit, null, 1, 1, new DateTime(2025, 1, day), null, null, null, false, blocked, true);
        var filter = new AutomaticSpecialClosingFilter(1, null, new(Related: true));
        var plan = AutomaticSpecialClosingRules.Build([Move(1, 100, 0, 1), Move(2, 50, 0, 2), Move(3, 0, 120, 3)], 1, filter);
        Assert.Equal(new[] { (1, 3, 100m), (2, 3, 20m) }, plan.Links.Select(l => (l.DebitId, l.CreditId, l.Amount)));
        Assert.Throws<ArgumentException>(() => AutomaticSpecialClosingRules.Build([Move(1, 100, 0, 1, true), Move(3, 0, 120, 3)], 1, filter));
        Assert.Throws<ArgumentException>(() => AutomaticSpecialClosingRules.Build([Move(1, 100, 0, 1)], 1, filter with { Action = "open" }));
        // Separating hidden rows, the visible debits 100 and 80 against a credit of 120 leave the
        // balance of 60 open on the newer debit.
        var separate = AutomaticSpecialClosingRules.Build([Move(1, 100, 0, 1), Move(2, 80, 0, 2), Move(3, 0, 120, 3)], 1, new(1, null, new(SeparateHidden: true)));
        Assert.Equal([0m, 60m, 0m], separate.Changes.Select(c => c.Open));
    }
}
