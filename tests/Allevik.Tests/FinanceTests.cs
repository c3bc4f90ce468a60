/*
 * Exercises the finance rules of the application layer, one fact per area: the income statement,
 * dated bank balances, loan schedules, grid record queries, bank service invoices, bank vouchers
 * and their print copies, accounting voucher balancing, reading grid values from JSON, and bank
 * tracking modes. Each fact builds small literal inputs and calls static rule methods directly. It
 * then asserts exact results, or the exception type for rejected input. The facts share no state,
 * so they run in any order.
 */
using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

public class FinanceTests
{
    [Fact]
    public void IncomeStatementSumsAccountsIntoGroupsAndFormulas()
    {
        // Two January movements and one in February. The February 999 falls outside the
        // 2024-01-01..2024-01-31 period passed below, so it must not reach any total. The 610
        // movement carries its 150 in the other amount column from the 600.01 sale.
        var moves = new[] { new AccountingIncomeMovement("600.01", new DateTime(2024, 1, 5), 1, 0, 1000), new AccountingIncomeMovement("610", new DateTime(2024, 1, 6), 1, 150, 0),
            new AccountingIncomeMovement("600", new DateTime(2024, 2, 1), 1, 0, 999) };
        // The standard rows are numbered 1, 2, 3… in order through a record `with` copy, so each
        // row carries a distinct Id before Calculate sees it.
        var rows = AccountingIncomeRules.Calculate(AccountingIncomeStandards.Rows().Select((r, i) => r with { Id = i + 1 }), moves, new DateOnly(2024, 1, 1), new DateOnly(2024, 1, 31), DateTime.Now);
        // 1000 comes from the 600.01 sub-account alone, which shows that the February 999 on 600
        // is left out.
        Assert.Equal(1000, rows.Single(r => r.Adi == "Yurtiçi Satışlar").Bakiye);
        // C NET SATIŞLAR = A - B, with the header rows (GrupHesabi) left out of the group sums.
        Assert.Equal(850, rows.Single(r => r.Adi == "C NET SATIŞLAR").Bakiye);
    }

    [Fact]
    public void DatedBankBalanceValuesForeignAccountsAtTheRate()
    {
        // Two movements on account 1. The local side nets 1000 in, 250 out and 30 commission to
        // 720, and the foreign side nets 40 − 10 to 30 before the commission.
        var totals = BankBalanceReports.Total([new(1, 1000, 0, 30, 2, 2, 40, 25), new(1, 0, 250, 0, 4, 2, 10, 25)]);
        // Commission on an incoming EFT comes off both sides: 30 at rate 25 takes 1.2 off the foreign balance.
        Assert.Equal((720m, 28.8m), (totals.Local, totals.Foreign));
        // Rate 30 revalues the foreign total: 28.8 × 30 = 864 current TRY. The possible exchange
        // difference is 864 − 720 = 144 against the booked local balance.
        var row = BankBalanceReports.DatedRow(1, "102", "USD", "1", 2, "USD", totals, 30);
        Assert.Equal(864m, row["GuncelTryBakiye"]);
        Assert.Equal(144m, row["OlasiKurFarki"]);
        // An account with no movements at all gives a row that IsZero reports as zero.
        Assert.True(BankBalanceReports.IsZero(BankBalanceReports.DatedRow(2, "", "", "", 1, "", BankBalanceReports.Total([]), 1)));
        // An unrecognised value "mid" in the request makes Validate throw rather than fall back to
        // a default.
        Assert.Throws<ArgumentException>(() => BankBalanceReports.Validate(new(new DateOnly(2024, 1, 31), "mid")));
        // A Wednesday without its own quote takes Tuesday's rate, not the later Friday's.
        Assert.Equal(30m, BankBalanceReports.Rate(new DateOnly(2024, 1, 3), 2, false, false, [new(2, new DateTime(2024, 1, 2), 30, 31), new(2, new DateTime(2024, 1, 5), 35, 36)]));
    }

    [Fact]
    public void LoanSchedulePaysBackThePrincipalExactly()
    {
        // Ten thousand is repaid over 7 instalments starting 2024-01-15.
        var rows = LoanScheduleRules.Calculate(new DateTime(2024, 1, 15), 10000, 2.5m, 5, 15, 7);
        // The principal parts must add back to exactly 10000, so no rounding remainder may be lost
        // between instalments.
        Assert.Equal(10000, rows.Sum(r => r.AnaParaTutar));
        // Seven monthly steps from 15 January end on 15 August, so the first instalment falls due
        // one month after the start date.
        Assert.Equal(new DateTime(2024, 8, 15), rows[^1].Vade);
        // The first instalment's tax is 20% of its interest, rounded to two decimals.
        Assert.Equal(Math.Round(rows[0].FaizTutari * 0.2m, 2), rows[0].VergiTutari);
        // At a zero rate with no extra charges, 1200 over 12 instalments gives a flat 100 each.
        Assert.All(LoanScheduleRules.Calculate(new DateTime(2024, 1, 1), 1200, 0, 0, 0, 12), r => Assert.Equal(100, r.TaksitTutari));
        // A zero instalment count is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => LoanScheduleRules.Calculate(new DateTime(2024, 1, 1), 1200, 1, 0, 0, 0));
    }

    [Fact]
    public void GridRecordQueryFiltersSearchesAndSorts()
    {
        var rows = new[] { Row(1, 50, "Ankara"), Row(2, 150, "İzmir"), Row(3, 120, "istanbul") };
        // The field map declares which columns may be sorted or filtered, and whether each is read
        // as a number or as text.
        var fields = new Dictionary<string, string> { ["ID"] = "number", ["Borc"] = "number", ["Aciklama"] = "text" };
        // Sorts descending on Borc, with no search text, and applies one filter, Borc > 100. Row 1
        // (50) drops out, and 150 comes before 120, giving IDs 2, 3.
        var result = GridRecordQuery.Apply(rows, fields, "Borc", true, null, """[{"field":"Borc","operator":"gt","value":"100"}]""");
        Assert.Equal([2, 3], result.Select(r => (int)r["ID"]));
        // Sorting on a column missing from the field map throws. ToList makes any deferred
        // enumeration run inside the assertion.
        Assert.Throws<ArgumentException>(() => GridRecordQuery.Apply(rows, fields, "Tutar", false, null, null).ToList());
        static Dictionary<string, object> Row(int id, decimal debit, string text) => new() { ["ID"] = id, ["Borc"] = debit, ["Aciklama"] = text };
    }

    [Fact]
    public void BankServiceInvoiceRoundsVatPerLineAndKnowsOnlyItsTypes()
    {
        // VAT is rounded per line: 18 + 3.33 + 3.33 = 24.66. Rounding the summed 3.333 + 3.333
        // would give 6.67 and a total of 24.67. Net 166.66 plus 24.66 gives 191.32.
        var amounts = BankServiceInvoiceRules.Calculate(54, [new(1, 100, 18, "a"), new(2, 33.33m, 10, "b"), new(3, 33.33m, 10, "c")]);
        Assert.Equal((166.66m, 24.66m, 191.32m), amounts);
        // Service type 59 maps to document type 9, and an unknown type such as 11 throws.
        Assert.Equal(9, BankServiceInvoiceRules.DocumentType(59));
        Assert.Throws<ArgumentException>(() => BankServiceInvoiceRules.DocumentType(11));
        Assert.Equal((100m, 5m), BankServiceInvoiceRules.LoanExpense(500, 1000, 100, 5, 2));
    }

    [Fact]
    public void BankVoucherLinesBookIncomingAsDebitAndTransactionsOnOneSide()
    {
        // Type 2 books the 12.5 on the debit side and type 4 books the 100 on the credit side.
        // Both return the amount as the third value.
        Assert.Equal((12.5m, 0m, 12.5m), BankVoucherRules.Amounts(2, 12.5m, 0, 0));
        Assert.Equal((0m, 100m, 100m), BankVoucherRules.Amounts(4, 100m, 0, 0));
        // A zero amount is refused.
        Assert.Throws<ArgumentException>(() => BankVoucherRules.Amounts(1, 0, 0, 0));
        // 3250 at rate 32.5 converts to 100 in the foreign currency, with the transaction amount
        // on one side only.
        Assert.Equal((0m, 3250m, 3250m, 100m), BankVoucherRules.TransactionAmounts(0, 3250m, 32.5m));
        // Amounts on both sides of a transaction are refused.
        Assert.Throws<ArgumentException>(() => BankVoucherRules.TransactionAmounts(10, 10, 1));
        // 100 × 32.5 = 3250 local, and 3250 / 35 = 92.857…, rounded to 92.86 at the second rate.
        Assert.Equal((3250m, 92.86m, 32.5m), BankVoucherRules.ConvertAmounts(0, 100m, 32.5m, 35m, true));
        // Only the transaction voucher may go without a number; card-view types are not written here.
        Assert.Equal("", BankVoucherRules.Number(11, "  "));
        // A non-transaction voucher type with an empty number throws.
        Assert.Throws<ArgumentException>(() => BankVoucherRules.Number(2, ""));
        // Type 54 is not a voucher type Demand accepts.
        Assert.Throws<ArgumentException>(() => BankVoucherRules.Demand(54));
    }

    [Fact]
    public void BankVoucherPrintShowsTheCountItIsRecordedWithAndCopiesKeepSources()
    {
        // The company table and the voucher table both carry YazdirilmaSayisi, but only the
        // voucher rows are meant to change.
        var data = new ReportDataSnapshot("NewDataSet", "BankaFisi", "X", [
            new ReportDataTable("Sirket", [], [new() { ["YazdirilmaSayisi"] = 7 }]),
            new ReportDataTable("BankaFisi", [], [new() { ["YazdirilmaSayisi"] = null }, new() { ["YazdirilmaSayisi"] = 2 }])]);
        // ForPrint raises each voucher row's count by one, with a null count taken as 0, so null →
        // 1 and 2 → 3. The company row's 7 stays as it is.
        var printed = BankVoucherDocumentRules.ForPrint(data);
        Assert.Equal([1, 3], printed.Tables[1].Rows.Select(r => r["YazdirilmaSayisi"]));
        Assert.Equal(7, printed.Tables[0].Rows[0]["YazdirilmaSayisi"]);
        // The input snapshot still holds null, so ForPrint works on a copy and leaves its source
        // unchanged.
        Assert.Null(data.Tables[1].Rows[0]["YazdirilmaSayisi"]);
        // A type 2 copy is refused when the flag is true, and type 51 is refused even when it is
        // false. Only the last call passes.
        Assert.Throws<CardRuleException>(() => BankVoucherDocumentRules.DemandCopy(2, true));
        Assert.Throws<CardRuleException>(() => BankVoucherDocumentRules.DemandCopy(51, false));
        BankVoucherDocumentRules.DemandCopy(2, false);
    }

    [Fact]
    public void AccountingVoucherTotalsAndTheSelectedLineBalancesIt()
    {
        // Debits 150 against credits 120 leave a difference of 30. No line is selected, so none is
        // rewritten.
        var lines = new List<AccountingVoucherAmount> { new(100, 0), new(50, 0), new(0, 120) };
        Assert.Equal(new AccountingVoucherTotals(150, 120, 30, null), AccountingVoucherBalance.Calculate(lines, null));
        // Selecting line index 2 rewrites it to the credit that balances the other lines, 150.
        // Debit and credit become equal and the difference is 0.
        var balanced = AccountingVoucherBalance.Calculate(lines, 2);
        Assert.Equal((new AccountingVoucherAmount(0, 150), 150m, 150m, 0m), (balanced.Selected, balanced.Debit, balanced.Credit, balanced.Difference));
        // With credit 50 and debit 20 elsewhere, the selected empty line takes a debit of 30.
        Assert.Equal(new AccountingVoucherAmount(30, 0), AccountingVoucherBalance.Calculate([new(0, 50), new(20, 0), new(0, 0)], 2).Selected);
        // Index 3 is past the end of the three lines.
        Assert.Throws<ArgumentException>(() => AccountingVoucherBalance.Calculate(lines, 3));
        // A negative amount is refused even when no line is selected.
        Assert.Throws<ArgumentException>(() => AccountingVoucherBalance.Calculate([new(-1, 0)], null));
    }

    [Fact]
    public void GridValuesReadTextAndNumbersAlike()
    {
        // Values arrive in mixed shapes. "1.234,5" is read with comma decimals as 1234.5, an empty
        // string gives a wrapper holding null, "3" becomes an int, true becomes the text "true",
        // and "31.01.2026" is read day-first.
        var change = System.Text.Json.JsonSerializer.Deserialize<CurrencyTypeChange>("""{"Kodu":"USD","Oran1":"1.234,5","Oran2":2.5,"Oran3":"","Sira":"3","AnaParaBirimi":true,"DocumentDate":"31.01.2026"}""")!;
        Assert.Equal((1234.5m, 2.5m, null, 3, "true"), (change.Oran1!.Value.Value, change.Oran2!.Value.Value, change.Oran3!.Value.Value, change.Sira!.Value.Value, change.AnaParaBirimi!.Value.Value));
        Assert.Equal(new DateTime(2026, 1, 31), change.DocumentDate!.Value.Value);
        // A property absent from the JSON stays null, as opposed to a wrapper around a null value.
        Assert.Null(change.Oran4);
        // Text that cannot be read as a number fails the whole deserialization with JsonException.
        Assert.Throws<System.Text.Json.JsonException>(() => System.Text.Json.JsonSerializer.Deserialize<CurrencyTypeChange>("""{"Oran1":"bir"}"""));
    }

    [Fact]
    public void BankTrackingKnowsItsScreensOnly()
    {
        // The "loan-plans" mode names the table it edits and the parent key column that ties its
        // rows to a loan.
        Assert.Equal(("KrediOdemePlani", "KrediId"), (BankTracking.Mode("loan-plans").Table, BankTracking.Mode("loan-plans").Parent));
        // A mode key it does not know, such as "LOANS", throws.
        Assert.Throws<ArgumentException>(() => BankTracking.Mode("LOANS"));
    }
}
