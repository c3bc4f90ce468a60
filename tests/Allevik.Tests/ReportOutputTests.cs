using Allevik.Platform.Application;
using Allevik.Platform.Application.PreAccounting;
using Xunit;

namespace Allevik.Tests;

// Report output, layouts and mail (ReportOutputEndpoints, ReportLayoutEndpoints) and the print
// filter rules they rest on.
public class ReportOutputTests
{
    private static ReportPrintFilter Filter(int module, int type) => new(module, type, From: new DateOnly(2024, 1, 1), To: new DateOnly(2024, 1, 31));

    [Fact]
    public void PrintFilterSelectionsBelongToTheirOwnReport()
    {
        var budget = Filter(34, 1) with { DocumentId = 5 };
        ReportPrintRules.Validate(budget with { BudgetMovementIds = [1, 2] });
        Assert.Throws<ArgumentException>(() => ReportPrintRules.Validate(budget with { BudgetMovementIds = [] }));
        Assert.Throws<ArgumentException>(() => ReportPrintRules.Validate(budget with { BudgetMovementIds = [1, 1] }));
        Assert.Throws<ArgumentException>(() => ReportPrintRules.Validate(Filter(11, 1) with { BudgetMovementIds = [1] }));
        // The accounting transfer filter only on its mode, with a known transfer mode, and rows only with their version.
        Assert.Throws<ArgumentException>(() => ReportPrintRules.Validate(Filter(11, 1) with { AccountingTransfer = new("invoices") }));
        Assert.Throws<ArgumentException>(() => ReportPrintRules.Validate(Filter(11, 13) with { AccountingTransfer = new("bogus") }));
        Assert.Throws<ArgumentException>(() => ReportPrintRules.Validate(Filter(11, 13) with { AccountingTransfer = new("invoices"), AccountingTransferRows = [1] }));
        ReportPrintRules.Validate(Filter(11, 13) with { AccountingTransfer = new("invoices"), AccountingTransferRows = [1], AccountingTransferVersion = "v" });
        // The open accounts mode follows the report type; the balance date and hidden choice are checked.
        Assert.Throws<ArgumentException>(() => ReportPrintRules.Validate(Filter(2, 6) with { OpenAccounts = new("receivables") }));
        Assert.Throws<ArgumentException>(() => ReportPrintRules.Validate(Filter(11, 12) with { Balance = new BalanceRequest(new DateOnly(2024, 1, 1), 3) }));
        Assert.Throws<ArgumentException>(() => ReportPrintRules.Validate(Filter(1, 1) with { To = new DateOnly(2023, 1, 1) }));
    }
}
