using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

public class A3FinanceTests
{
    [Fact]
    public void IncomeStatementSumsAccountsIntoGroupsAndFormulas()
    {
        var moves = new[] { new AccountingIncomeMovement("600.01", new DateTime(2024, 1, 5), 1, 0, 1000), new AccountingIncomeMovement("610", new DateTime(2024, 1, 6), 1, 150, 0),
            new AccountingIncomeMovement("600", new DateTime(2024, 2, 1), 1, 0, 999) };
        var rows = AccountingIncomeRules.Calculate(AccountingIncomeStandards.Rows().Select((r, i) => r with { Id = i + 1 }), moves, new DateOnly(2024, 1, 1), new DateOnly(2024, 1, 31), DateTime.Now);
        Assert.Equal(1000, rows.Single(r => r.Adi == "Yurtiçi Satışlar").Bakiye);
        // C NET SATIŞLAR = A - B, with the header rows (GrupHesabi) left out of the group sums.
        Assert.Equal(850, rows.Single(r => r.Adi == "C NET SATIŞLAR").Bakiye);
    }

    [Fact]
    public void DatedBankBalanceValuesForeignAccountsAtTheRate()
    {
        var totals = BankBalanceReports.Total([new(1, 1000, 0, 30, 2, 2, 40, 25), new(1, 0, 250, 0, 4, 2, 10, 25)]);
        // Commission on an incoming EFT comes off both sides: 30 at rate 25 takes 1.2 off the foreign balance.
        Assert.Equal((720m, 28.8m), (totals.Local, totals.Foreign));
        var row = BankBalanceReports.DatedRow(1, "102", "USD", "1", 2, "USD", totals, 30);
        Assert.Equal(864m, row["GuncelTryBakiye"]);
        Assert.Equal(144m, row["OlasiKurFarki"]);
        Assert.True(BankBalanceReports.IsZero(BankBalanceReports.DatedRow(2, "", "", "", 1, "", BankBalanceReports.Total([]), 1)));
        Assert.Throws<ArgumentException>(() => BankBalanceReports.Validate(new(new DateOnly(2024, 1, 31), "mid")));
    }

    [Fact]
    public void LoanSchedulePaysBackThePrincipalExactly()
    {
        var rows = LoanScheduleRules.Calculate(new DateTime(2024, 1, 15), 10000, 2.5m, 5, 15, 7);
        Assert.Equal(10000, rows.Sum(r => r.AnaParaTutar));
        Assert.Equal(new DateTime(2024, 8, 15), rows[^1].Vade);
        Assert.Equal(Math.Round(rows[0].FaizTutari * 0.2m, 2), rows[0].VergiTutari);
        Assert.All(LoanScheduleRules.Calculate(new DateTime(2024, 1, 1), 1200, 0, 0, 0, 12), r => Assert.Equal(100, r.TaksitTutari));
        Assert.Throws<ArgumentException>(() => LoanScheduleRules.Calculate(new DateTime(2024, 1, 1), 1200, 1, 0, 0, 0));
    }

    [Fact]
    public void GridRecordQueryFiltersSearchesAndSorts()
    {
        var rows = new[] { Row(1, 50, "Ankara"), Row(2, 150, "İzmir"), Row(3, 120, "istanbul") };
        var fields = new Dictionary<string, string> { ["ID"] = "number", ["Borc"] = "number", ["Aciklama"] = "text" };
        var result = GridRecordQuery.Apply(rows, fields, "Borc", true, null, """[{"field":"Borc","op":"gt","value":"100"}]""");
        Assert.Equal([2, 3], result.Select(r => (int)r["ID"]));
        Assert.Throws<ArgumentException>(() => GridRecordQuery.Apply(rows, fields, "Tutar", false, null, null).ToList());
        static Dictionary<string, object> Row(int id, decimal debit, string text) => new() { ["ID"] = id, ["Borc"] = debit, ["Aciklama"] = text };
    }

    [Fact]
    public void BankServiceInvoiceRoundsVatPerLineAndKnowsOnlyItsTypes()
    {
        var amounts = BankServiceInvoiceRules.Calculate(54, [new(1, 100, 18, "a"), new(2, 33.33m, 10, "b"), new(3, 33.33m, 10, "c")]);
        Assert.Equal((166.66m, 24.66m, 191.32m), amounts);
        Assert.Equal(9, BankServiceInvoiceRules.DocumentType(59));
        Assert.Throws<ArgumentException>(() => BankServiceInvoiceRules.DocumentType(11));
        Assert.Equal((100m, 5m), BankServiceInvoiceRules.LoanExpense(500, 1000, 100, 5, 2));
    }
}
