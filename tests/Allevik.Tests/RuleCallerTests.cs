/*
 * Calls the static rule helpers that the server's read stores and services use. Each gets a small
 * in-memory input, and the expected result is worked out beside its assertion. Rows are
 * column-keyed dictionaries, and Day anchors every date.
 */
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

/// <summary>Server callers go through the application's rules.</summary>
public class RuleCallerTests
{
    static readonly DateTime Day = new(2026, 1, 1);

    [Fact]
    public void BankMovementsRunEachAccountThroughBankMovementRules()
    {
        // Account 1: 100 less 5 commission = 95, then 95 − 20 = 75; account 2 starts again at 50.
        // Amounts and balances come back as strings.
        var rows = BankReadStore.Balances([
            new() { ["BankaId"] = 1, ["Borc"] = 100m, ["Komisyon"] = 5m, ["Turu"] = 1, ["HareketModul"] = 7 },
            new() { ["BankaId"] = 1, ["Alacak"] = 20m, ["Turu"] = 11 },
            new() { ["BankaId"] = 2, ["Borc"] = 50m, ["Turu"] = 11 }]);
        // Commission comes off a type-1 transfer; the balance restarts with each account.
        Assert.Equal(("95", "Gelen Havale", "Banka"), (rows[0]["KomisyonsuzTutar"], rows[0]["TuruSozel"], rows[0]["HareketModulSozel"]));
        Assert.Equal(["95", "75", "50"], rows.Select(r => r["Bakiye"]));
    }

    /// <summary>
    /// Without a customer card the mapping carries no record, only the reason text.
    /// </summary>
    [Fact]
    public void SdrInvoiceWithoutCustomerSaysTheCardIsMissing()
        => Assert.Equal(new SdrLineMapping(null!, "cari kartı bulunamadı"), SdrRecordRules.Invoice(new Dictionary<string, object?>(), new Dictionary<string, object?>(), new Dictionary<string, object?>(), null, null));

    [Fact]
    public void AuditOperationIsUserTrackingLogAction()
        // Delete before add, "Görünüm" when no flag is set.
        => Assert.Equal(("Silme", "Görünüm"), (BusinessAuditText.Operation(true, true, false), BusinessAuditText.Operation(false, false, false)));

    [Fact]
    public void ChequeReceiptCustomerSideFollowsQuickNoteReturnPostings()
    {
        // The last list gives the line rates: 1 for currency 1 and 32.5 for currency 2.
        var input = new ChequeReceiptInput(0, 3, 2, "B1", "manual", "01", 7, 0, Day, 0, null, [new(1, 1m), new(2, 32.5m)]);
        List<Dictionary<string, object?>> cards = [
            new() { ["DovizTuru"] = 1, ["Tutar"] = 100m, ["Vade"] = Day.AddDays(10), ["ProjeId"] = 4 },
            new() { ["DovizTuru"] = 2, ["Tutar"] = 3000m, ["DovizTutari"] = 100m, ["Vade"] = Day.AddDays(30) }];
        Dictionary<int, string> codes = new() { [1] = "TL", [2] = "USD" };
        // Detailed: one posting per card at its own due date and project.
        var detailed = ChequeReceiptStore.CustomerPostings(input, cards, true, codes);
        Assert.Equal([(Day.AddDays(10), (int?)4), (Day.AddDays(30), null)], detailed.Select(p => (p.DueDate!.Value, p.ProjectId)));
        // Otherwise one per currency, revalued at the line's rate, at the weighted average due (day 29.35).
        var grouped = ChequeReceiptStore.CustomerPostings(input, cards, false, codes);
        // Currency 2 is revalued as 100 × 32.5 = 3250 rather than its stored 3000. The due date
        // weights each card's stored Tutar: (100 × 10 + 3000 × 30) / 3100 ≈ 29.35 days, and .Date
        // cuts that to day 29.
        Assert.Equal([(1, 100m, Day.AddDays(29)), (2, 3250m, Day.AddDays(29))], grouped.Select(p => (p.CurrencyId, p.Amount, p.DueDate!.Value.Date)));
    }

    [Fact]
    public void InvoiceSaveStoresNetPricesChecksMixedPackagesAndPostsPerPaymentCode()
    {
        InvoiceLineInput Line(int material, decimal price, int? payment = null, MixedPackageLink? package = null) => new(0, material, "adet", 1, price, 20, new decimal[6], PaymentId: payment, MixedPackage: package);
        var input = new InvoiceEditInput("sales", 0, "", 8, "F1", Day, 1, "01", 1, 0, Day.AddDays(5), "", "", "", "", "", 0m, true, [Line(5, 120m, 3), Line(6, 60m)], "", "manual", 0);
        var stored = InvoiceEditorService.Stored(input);
        // With VAT at 20, the VAT-included price 120 is stored net as 120 / 1.2 = 100, and the
        // included flag is turned off.
        Assert.Equal((false, 100m), (stored.VatIncluded, stored.Lines[0].Price));
        // A package member must be free (or discounted 100 %).
        Assert.Throws<ArgumentException>(() => InvoiceEditorService.Stored(input with { Lines = [Line(5, 120m, package: new(true, 5)), Line(6, 60m, package: new(true, 5))] }));
        // Code 3 is due in 30 days, the uncoded line on the invoice day: average 20 days.
        var (due, postings) = InvoiceEditorService.Payments(input, [120m, 60m], 180m, new Dictionary<int, InvoicePaymentTerm> { [3] = new(3, 30, null) });
        // The average due weights each line total by its term: (120 × 30 + 60 × 0) / 180 = 20
        // days. There is one posting per payment code, the uncoded line falling on the invoice
        // day.
        Assert.Equal(Day.AddDays(20), due);
        Assert.Equal([(Day.AddDays(30), 120m), (Day, 60m)], postings.Select(p => (p.Due, p.Total)));
    }

    [Fact]
    public void StockConsoleValuesThroughMaterialFixedCostRules()
    {
        static MaterialCostMovement Move(int day, int direction, int type, decimal quantity, decimal net, string warehouse)
            => new(day, Day.AddDays(day), direction, type, quantity, net, null, null, null, null, null, null, null, null, warehouse);
        var card = new StockConsoleCard(1, "M", "M", "", "", "", null, 9, 7);
        // Two receipts, 10 for 50 net in 01 and 10 for 30 net in 02, then an issue of 10 from 01.
        MaterialCostMovement[] moves = [Move(1, 1, 26, 10, 50, "01"), Move(2, 1, 90, 10, 30, "02"), Move(3, -1, 8, 10, 0, "01")];
        // No warehouse is every warehouse; console 0-3 = last purchase else production entry (5), FIFO (3), average of receipts (4), card purchase price (7).
        var items = Enumerable.Range(0, 4).Select(m => StockConsoleRules.CalculateItem(new(DateOnly.FromDateTime(Day.AddDays(5)), [], CostMethod: m), card, moves)).ToArray();
        // FIFO issues the first receipt at 5 a unit, leaving 10 at 3. The receipt average is (50 +
        // 30) / 20 = 4, and the quantity is 10 + 10 − 10 = 10.
        Assert.Equal([5m, 3m, 4m, 7m], items.Select(i => i.UnitCost));
        Assert.Equal((10m, 5m), (items[0].Quantity, items[0].LastPurchasePrice));
    }

    /// <summary>
    /// The extension match ignores case, and an unknown extension falls back to
    /// application/octet-stream.
    /// </summary>
    [Fact]
    public void MaterialFilesTakeDocumentManagementMime()
        => Assert.Equal(("application/vnd.rar", "application/octet-stream"), (MaterialFileRules.StoredMime("a.RAR"), MaterialFileRules.StoredMime("a.csv")));
}
