using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class A7IntegrationTests
{
    [Fact]
    public void DalberaSlipsParseIntoDocumentsThatCarryTheirSlip()
    {
        var order = DalberaImport.Parse("""[{"Oid":"o-1","SlipNo":"S1","ActualDate":"2026-03-02T00:00:00","CurrentAccountCode":"C9","CurrentAccountCustomCode4":" C4 ","CurrentAccountName":"Kara","StaffERPCode":"P1","Description":"not","Items":[{"ProductCode":"M1","Quantity":2,"BaseQuantity":24,"UnitPrice":118,"VATInc":true,"VAT":18,"ProductUnitName":"koli","Dis1":10,"Dis6":10,"Dis7":10}]}]""", 1).Single();
        Assert.Equal(("S1", "o-1", "C4", "Kara", "P1", new DateTime(2026, 3, 2)), (order.Number, order.Reference, order.Customer, order.CustomerName, order.StaffErp, order.Date));
        DalberaRules.Validate(order);
        var line = order.Order!.Items[0];
        // Rates 6 and 7 compound into the sixth: 1 - 0.9 × 0.9 = 19 %.
        Assert.Equal([10m, 0m, 0m, 0m, 0m, 19m], DalberaRules.Discounts(line));
        Dictionary<string, object?> units = new() { ["Brm1"] = "adet", ["Brm2"] = "KOLI" };
        // An order keeps the slip's unit; the VAT-inclusive 118 becomes 100 net.
        Assert.Equal(new DalberaUnit("KOLI", 2m, 100m), DalberaRules.Unit(units, line, false));
        // An invoice is written in the first unit with the base quantity: 2 × 100 over 24 pieces.
        var invoiceUnit = DalberaRules.Unit(units, line, true);
        Assert.Equal(("adet", 24m, 200m), (invoiceUnit.Name, invoiceUnit.Quantity, Math.Round(invoiceUnit.Price * 24m, 10)));

        var cash = DalberaImport.Parse("""[{"Oid":"k-1","IO":1,"SlipNo":"K1","Amount":50,"CurrentAccountERPCode":"E1"},{"Oid":"k-2","IO":0}]""", 3).Single();
        Assert.Equal(("E1", 50m), (cash.Customer, DalberaRules.CashAmount(cash.Cash!)));
        // A cash slip without a date, or a slip of another mode, is refused.
        Assert.Throws<ArgumentException>(() => DalberaRules.Validate(cash));
        Assert.Throws<ArgumentException>(() => DalberaRules.Validate(order with { Mode = 2 }));
        Assert.Equal("7", DalberaRules.RecordNumber(order with { ManualNumber = " 7 " }));
    }

    [Fact]
    public void ImportedInvoiceRulesGiveDirectionMovementAndDue()
    {
        Assert.True(ErpSimpleInvoiceRules.Outgoing(8));
        Assert.True(ErpSimpleInvoiceRules.Outgoing(6));
        Assert.False(ErpSimpleInvoiceRules.Outgoing(3));
        Assert.Equal(28, ErpSimpleInvoiceRules.MovementType(8));
        var date = new DateTime(2026, 1, 10, 15, 0, 0);
        Assert.Equal(new DateTime(2026, 2, 9), ErpSimpleInvoiceRules.Due(date, date, 30));
        Assert.Equal(date, ErpSimpleInvoiceRules.Due(date, date, null));
        var amounts = ErpSimpleInvoiceRules.Amounts(new SimpleImportedInvoiceLine(3, "adet", 10, 20, [10, 0, 0, 0, 0, 0], 0, 0, 0, "", 0, null));
        Assert.Equal((10m, 27m, 5.4m, 32.4m), (amounts.Price, amounts.Net, amounts.Tax, amounts.Total));
    }

    [Fact]
    public void ImportRowsFollowTheUsersCustomerAccess()
    {
        var access = new CustomerAccess(false, ["Y1"], ["D1"], [4]);
        Assert.True(OrderImportService.Allowed(new Dictionary<string, object?> { ["YetkiKodu"] = "Y1", ["BolumKodu"] = "" }, access));
        Assert.False(OrderImportService.Allowed(new Dictionary<string, object?> { ["YetkiKodu"] = "Y2" }, access));
        Assert.False(OrderImportService.Allowed(new Dictionary<string, object?> { ["BolumKodu"] = "D2" }, access));
        // A hidden customer type counts only for customer rows.
        Dictionary<string, object?> typed = new() { ["Turu"] = (short)4 };
        Assert.False(OrderImportService.Allowed(typed, access, true));
        Assert.True(OrderImportService.Allowed(typed, access, false));
        Assert.True(OrderImportService.Allowed(new Dictionary<string, object?> { ["YetkiKodu"] = "Z" }, access with { Unrestricted = true }));
        Assert.Equal("f.SirketKodu=@c AND EXISTS(SELECT 1 FROM dbo.Cariler mc WHERE mc.SirketKodu=@c AND mc.Kodu=f.CARIKOD)", MobileCollectionCompany.Predicate("f", "@c", "dbo."));
    }

    [Fact]
    public async Task SheetBridgeRefusesUnknownWorkAndBrokenFiles()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => OrderImportBridge.Run(new { operation = "other", content = "", extension = ".xlsx" }, default));
        await Assert.ThrowsAsync<ArgumentException>(() => OrderImportBridge.Run(new { operation = "sheet-native", content = "%%", extension = ".xlsx" }, default));
        await Assert.ThrowsAsync<ArgumentException>(() => OrderImportBridge.Run(new { operation = "sheet-native", content = Convert.ToBase64String([1, 2, 3]), extension = ".xls" }, default));
    }
}
