/*
 * Checks static rules of the server's report services, each fed hand-built rows or inputs. The
 * expected figures are traced in the assertions. Rows are dictionaries keyed by column name with
 * boxed decimals, and Day is the date shared by the request validations.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class ReportServiceTests
{
    static readonly DateOnly Day = new(2026, 1, 31);

    [Fact]
    public void CooperativeStatementCarriesTheOpeningAndEachMovement()
    {
        // The running balance adds Borc and subtracts Alacak from the opening, with null counting
        // as zero: 100 + 50 = 150, then 150 − 30 = 120.
        var rows = CooperativeService.Statement(100m, [new() { ["Borc"] = 50m, ["Alacak"] = 0m }, new() { ["Borc"] = null, ["Alacak"] = 30m }]);
        Assert.Equal([150m, 120m], rows.Select(r => (decimal)r["Bakiye"]!));
        // Statement, receipt and card print one record; lists take none.
        Assert.Throws<ArgumentException>(() => CooperativeService.Validate(new(39, 1, From: Day, To: Day)));
        // A DocumentId on the list kind is refused, while the same kind with SicilGroups and a
        // date range passes.
        Assert.Throws<ArgumentException>(() => CooperativeService.Validate(new(39, 2, DocumentId: 5, From: Day, To: Day)));
        CooperativeService.Validate(new(39, 2, From: Day, To: Day, SicilGroups: ["A"]));
    }

    [Fact]
    public void WorkOrderPartPrintScalesAndNeverExceedsTheOrder()
    {
        // Factor is part quantity over order quantity, 10 / 40 = 0.25, or 1 when no part is given;
        // a part above the order throws a CardRuleException with status 409.
        Assert.Equal(1m, WorkOrderService.Factor(40m, null));
        Assert.Equal(0.25m, WorkOrderService.Factor(40m, 10m));
        Assert.Equal(409, Assert.Throws<CardRuleException>(() => WorkOrderService.Factor(40m, 50m)).Status);
        Assert.Throws<ArgumentException>(() => WorkOrderService.Validate(new(9, 13, DocumentId: 3)));
        Assert.Throws<ArgumentException>(() => WorkOrderService.Validate(new(9, 6, DocumentId: 3, WorkOrderQuantity: 2m)));
    }

    [Fact]
    public void WeighbridgeAndBalanceSheetRules()
    {
        // Net is the difference of the two weighings: 2700 − 1500 = 1200.
        Assert.Equal(1200m, WeighbridgeService.Net(1500m, 2700m));
        Assert.Throws<ArgumentException>(() => WeighbridgeService.Columns("scale"));
        // Positives and negatives are summed apart, negatives as a magnitude: 100 + 50 = 150 and
        // 20 + 50 = 70; the zero counts in neither.
        Assert.Equal((150m, 70m), PreAccountingBalanceService.Split([100m, -20m, 50m, -50m, 0m]));
    }

    [Fact]
    public void RestaurantCheckReadsTheUblLinesAndSlipsNeedTheirPrinter()
    {
        XNamespace cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2", cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        // A minimal UBL credit note with one line; Lines takes the item name, credited quantity
        // and line amount, stamps the given printer and copies the document ID.
        var ubl = new XDocument(new XElement(XName.Get("CreditNote", "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2"), new XElement(cbc + "ID", "ADS1"),
            new XElement(cac + "CreditNoteLine", new XElement(cbc + "CreditedQuantity", "2"), new XElement(cbc + "LineExtensionAmount", "90.50"),
                new XElement(cac + "Item", new XElement(cbc + "Name", "Çorba")), new XElement(cac + "Price", new XElement(cbc + "PriceAmount", "45.25"))),
            new XElement(cac + "LegalMonetaryTotal", new XElement(cbc + "PayableAmount", "90.50"))));
        var line = Assert.Single(RestaurantService.Lines(ubl, "Mutfak"));
        Assert.Equal(("Çorba", 2m, 90.50m, "Mutfak", "ADS1"), (line["UrunAdi"], line["Miktar"], line["Tutar"], line["Yazici"], line["No"]));
        // Kind 2 needs a restaurant printer and kind 1 refuses one.
        Assert.Throws<ArgumentException>(() => RestaurantService.Validate(new(45, 2, DocumentId: 1)));
        Assert.Throws<ArgumentException>(() => RestaurantService.Validate(new(45, 1, DocumentId: 1, RestaurantPrinter: "Bar")));
        RestaurantService.Validate(new(45, 2, DocumentId: 1, RestaurantPrinter: "Bar"));
    }

    [Fact]
    public void ReceiptContentUnpacksItsArchiveAndRefusesAnotherKind()
    {
        var pdf = "%PDF-1.4 test"u8.ToArray();
        using var zipped = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the archive is disposed, and disposing it
        // at the end of the block writes the zip directory before ToArray reads the bytes.
        using (var zip = new ZipArchive(zipped, ZipArchiveMode.Create, true))
        using (var entry = zip.CreateEntry("makbuz.pdf").Open()) entry.Write(pdf);
        Assert.Equal(pdf, ElectronicToolsService.ReceiptContent(zipped.ToArray(), "pdf"));
        // Plain PDF bytes asked for as xml are refused with status 409.
        Assert.Equal(409, Assert.Throws<CardRuleException>(() => ElectronicToolsService.ReceiptContent(pdf, "xml")).Status);
    }

    [Fact]
    public void OpenAccountsSettleTheOldestItemsFirst()
    {
        var today = new DateTime(2026, 2, 10);
        List<Dictionary<string, object?>> movements = [
            new() { ["Borc"] = 100m, ["Alacak"] = 0m, ["Vade"] = new DateTime(2026, 1, 1) },
            new() { ["Borc"] = 0m, ["Alacak"] = 130m, ["Tarih"] = new DateTime(2026, 1, 5) },
            new() { ["Borc"] = 50m, ["Alacak"] = 0m, ["Tarih"] = new DateTime(2026, 2, 1) }];
        // Receivable side: the 130 credit settles the oldest debit's 100 and 30 of the later 50,
        // leaving 20 open on an item dated nine days before today.
        var open = Assert.Single(CustomerOpenAccountsService.OpenItems(movements, true, today));
        Assert.Equal((50m, 20m, 9), (open["Tutar"], open["AcikTutar"], open["GecenGun"]));
        // Seen from the payables side, the debits settle the whole credit.
        Assert.Equal(0m, CustomerOpenAccountsService.OpenItems(movements, false, today).Sum(r => (decimal)r["AcikTutar"]!));
    }
}
