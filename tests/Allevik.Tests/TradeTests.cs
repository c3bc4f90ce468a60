/*
 * Covers trade rules as pure calculations, then as services and routes run without a Database
 * section. TradeTests traces stock valuation, availability, import cost sharing, compounded
 * discounts, price conversion, UBL invoice reading, batch numbering, order conversions, drafts and
 * editor imports through worked numbers. TradeServiceTests checks that input is refused before
 * rights or the database, and it checks the SQL scope text and type lists. TradeRouteTests and
 * ConsignmentTests call the running server while signed in; there, bad input answers 400, and data
 * or writes answer 409, 403 or empty lists. Move builds cost movements dated January 2026, in
 * warehouse 01 unless another is given.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System.IO.Compression;
using System.Text;
using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

public class TradeTests
{
    /// <summary>
    /// The arguments are id, day of January 2026, direction (1 in, -1 out), type, quantity and net
    /// amount, with warehouse last.
    /// </summary>
    static MaterialCostMovement Move(long id, int day, int direction, int type, decimal quantity, decimal net, string warehouse = "01") =>
        new(id, new DateTime(2026, 1, day), direction, type, quantity, net, null, null, null, null, null, null, null, null, warehouse);

    [Fact]
    public void StockConsoleValuesStockByCostMethodWarehouseAndDate()
    {
        var card = new StockConsoleCard(7, "M1", "Vida", "K1", "Bağlantı", "Adet", null, 9, 4);
        // Up to the 10th, warehouse 01 sees +10 for 20, +10 for 30 and -5 out; move 4 sits in
        // warehouse 02 and move 5 falls on the 20th.
        MaterialCostMovement[] moves = [Move(1, 1, 1, 1, 10, 20), Move(2, 2, 1, 1, 10, 30), Move(3, 3, -1, 8, 5, 0), Move(4, 3, 1, 1, 100, 100, "02"), Move(5, 20, 1, 1, 10, 60)];
        var filter = new StockConsoleFilter(new DateOnly(2026, 1, 10), ["01"], CostMethod: 0);
        // Cost method 0 takes the last purchase price, which move 2 sets at 30 / 10 = 3; 10 + 10 -
        // 5 leaves 15, so the net is 15 × 3 = 45.
        var last = StockConsoleRules.CalculateItem(filter, card, moves);
        // Warehouse 02 and the receipt after the filter date are left out: 15 on hand at the last purchase price 3.
        Assert.Equal((15m, 3m, 45m), (last.Quantity, last.UnitCost, last.Net));
        // FIFO values the 15 at the newest receipts: 10 × 3 + 5 × 2 = 40.
        Assert.Equal(40m, StockConsoleRules.CalculateItem(filter with { CostMethod = 1 }, card, moves).Net);
        // Cost method 3 yields a unit cost of 4, the card's last value.
        Assert.Equal(4m, StockConsoleRules.CalculateItem(filter with { CostMethod = 3 }, card, moves).UnitCost);
        // A second item with id 8, quantity -1 and net -3 joins the same group, giving 2 products,
        // 1 negative item and a net of 45 - 3 = 42.
        var result = StockConsoleRules.Summarize(filter, [last, last with { Id = 8, Quantity = -1, Net = -3 }]);
        Assert.Equal((2, 1, 42m), (result.Groups.Single().Products, result.Negative, result.Net));
        // An unknown grouping is refused, and so is a code range whose start sorts after its end.
        Assert.Throws<ArgumentException>(() => StockConsoleRules.Validate(filter with { GroupBy = "color" }));
        Assert.Throws<ArgumentException>(() => StockConsoleRules.Validate(filter with { CodeFrom = "B", CodeTo = "A" }));
    }

    [Fact]
    public void AvailabilitySubtractsOpenSalesAndAddsOpenPurchases()
    {
        // The result below is traced from 10, the first number after the unit, as the on-hand
        // quantity.
        var stock = new StockConsoleItem(7, "M1", "Vida", "K1", "Bağlantı", "Adet", 10, 2, 20, 2, 3);
        var result = StockAvailabilityRules.Calculate([stock], [new StockAvailabilityCard(7, "K1", "", "", "", "B", 0.5m)],
            [new StockAvailabilityOrder(7, 2, 12, 0), new StockAvailabilityOrder(7, 1, 8, 3), new StockAvailabilityOrder(7, 2, 4, 9)]);
        var item = result.Items.Single();
        // Available is on hand minus sales, 10 - 12 = -2, and possible adds purchases, -2 + 5 = 3;
        // a shortfall that purchases cover reads as waiting for supply.
        Assert.Equal((12m, 5m, -2m, 3m, "Tedarik bekliyor"), (item.Sales, item.Purchases, item.Available, item.Possible, item.State));
        // The category name K1 is taken from the availability card.
        Assert.Equal("K1", item.CategoryName);
    }

    [Fact]
    public void ImportCostsShareByWeightAndKeepTheRemainderOnTheHeaviestLine()
    {
        // 100 over weights 1:2:1 splits exactly into 25, 50 and 25.
        Assert.Equal(new[] { 25m, 50m, 25m }, ImportCostRules.Distribute(100, [1, 2, 1]));
        // 100 over three equal weights gives 33.33 each with 0.01 left over; when the heaviest
        // weight is tied, the first line takes the remainder.
        Assert.Equal(new[] { 33.34m, 33.33m, 33.33m }, ImportCostRules.Distribute(100, [1, 1, 1]));
        // All-zero weights leave nothing to share by and are refused.
        Assert.Throws<ArgumentException>(() => ImportCostRules.Distribute(100, [0, 0]));
        // With no dates and 13 December given, the range runs from the first of that month to the
        // next day, 14 December.
        Assert.Equal((new DateTime(2026, 12, 1), new DateTime(2026, 12, 14)), ImportCostRules.Range(null, null, new DateTime(2026, 12, 13)));
        Assert.Throws<ArgumentException>(() => ImportCostRules.Range(new DateTime(2026, 2, 1), new DateTime(2026, 1, 1), DateTime.Today));
    }

    [Fact]
    public void ImportedLineDiscountsCompoundAndRoundEachAmount()
    {
        // Gross 3 × 33.335 = 100.005 rounds to 100.01, and 10% of it is 10.001, which rounds to
        // 10. Then 5% of the remaining 90.01 is 4.5005, rounding to 4.5, so the net is 85.51. VAT
        // at 20% is 17.102, rounding to 17.1, and the total is 102.61. Each step rounds to two
        // places before the next one uses it.
        var a = ErpImportedInvoiceRules.Amounts(3, 33.335m, 20, [10, 5, 0, 0, 0, 0]);
        Assert.Equal((100.01m, 10m, 4.5m, 85.51m, 17.1m, 102.61m), (a.Gross, a.Discounts[0], a.Discounts[1], a.Net, a.Tax, a.Total));
        // Number trims spaces and reads the comma as the decimal separator, and a letter inside
        // the text makes it refuse.
        Assert.Equal(1234.5m, OrderImportRules.Number(" 1234,5 "));
        Assert.Throws<ArgumentException>(() => OrderImportRules.Number("12a"));
    }

    [Fact]
    public void ConvertedPricesRoundToThePriceScale()
    {
        // 10 × 32.123456 = 321.23456, which rounds to 321.23 at price scale 2; at scale 4,
        // 32.123456 rounds to 32.1235.
        Assert.Equal(321.23m, ErpPricingRules.ConvertToLocal(10m, 32.123456m, 1m, 2));
        Assert.Equal(32.1235m, ErpPricingRules.ConvertToLocal(1m, 32.123456m, 1m, 4));
    }

    [Fact]
    public void IncomingInvoiceUblIsReadFromZipAndRejectsDtds()
    {
        // A minimal UBL invoice with one line: 2 units at 50, a line amount of 100 and 20% VAT of
        // 20, with 120 payable.
        const string xml = """
<Invoice xmlns="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
<cbc:ID>ABC2026000000001</cbc:ID><cbc:UUID>u-1</cbc:UUID><cbc:IssueDate>2026-03-04</cbc:IssueDate><cbc:DocumentCurrencyCode>TRY</cbc:DocumentCurrencyCode>
<cac:AccountingSupplierParty><cac:Party><cac:PartyIdentification><cbc:ID schemeID="VKN">1234567890</cbc:ID></cac:PartyIdentification><cac:PartyName><cbc:Name>Satıcı</cbc:Name></cac:PartyName></cac:Party></cac:AccountingSupplierParty>
<cac:LegalMonetaryTotal><cbc:PayableAmount>120</cbc:PayableAmount></cac:LegalMonetaryTotal>
<cac:InvoiceLine><cbc:ID>1</cbc:ID><cbc:InvoicedQuantity unitCode="C62">2</cbc:InvoicedQuantity><cbc:LineExtensionAmount>100</cbc:LineExtensionAmount>
<cac:TaxTotal><cbc:TaxAmount>20</cbc:TaxAmount><cac:TaxSubtotal><cac:TaxCategory><cbc:Percent>20</cbc:Percent></cac:TaxCategory></cac:TaxSubtotal></cac:TaxTotal>
<cac:Item><cbc:Name>Kalem</cbc:Name></cac:Item><cac:Price><cbc:PriceAmount>50</cbc:PriceAmount></cac:Price></cac:InvoiceLine></Invoice>
""";
        using var zip = new MemoryStream();
        // leaveOpen keeps the stream alive for ToArray, and the archive block closes first so the
        // zip is complete.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var entry = archive.CreateEntry("fatura.xml").Open()) entry.Write(Encoding.UTF8.GetBytes(xml));
        // Unpack yields the XML documents in the zip, exactly one here, which Parse then reads.
        var invoice = IncomingInvoiceUbl.Parse(IncomingInvoiceUbl.Unpack(zip.ToArray()).Single());
        Assert.Equal(("ABC2026000000001", "1234567890", 120m), (invoice.Number, invoice.SupplierTaxId, invoice.Total));
        // Vat is the percent from the tax category and Tax is the amount, both 20 on this line.
        Assert.Equal((2m, "C62", 20m, 20m), (invoice.Lines[0].Quantity, invoice.Lines[0].Unit, invoice.Lines[0].Vat, invoice.Lines[0].Tax));
        // A document with a DTD declaring an internal entity is refused with ArgumentException
        // rather than expanded.
        Assert.Throws<ArgumentException>(() => IncomingInvoiceUbl.Load(Encoding.UTF8.GetBytes("<!DOCTYPE x [<!ENTITY e \"e\">]><x>&e;</x>")));
    }

    [Fact]
    public void BatchNumberingContinuesAfterTheNumbersUsedWithItsPrefix()
    {
        var options = new OrderBatchNumberingOptions("A", 4);
        // Only prefix + exactly four digits count: A0041 is the last used, A41 and B0099 are not.
        var numbering = new OrderBatchNumbering(options, ["A0041", "A41", "B0099", "A0040"]);
        // A0041 is the highest match, so the next number is A0042 and LastValue is 42.
        Assert.Equal(("A0042", 42L), (numbering.Next(), numbering.LastValue));
        // A third argument of 50 moves the next number to A0050, though the used numbers alone
        // would give A0042.
        Assert.Equal("A0050", new OrderBatchNumbering(options, ["A0041"], 50).Next());
        // With width 1 and A9 already used, there is no room for 10, so Next fails as a card rule;
        // a prefix containing a space is refused at construction.
        Assert.Throws<CardRuleException>(() => new OrderBatchNumbering(new("A", 1), ["A9"]).Next());
        Assert.Throws<ArgumentException>(() => new OrderBatchNumbering(new("A B", 4), []));
    }

    [Fact]
    public void OrderConversionsMakeTheKindsDocumentsAndDispatchesBillByTheirInvoiceType()
    {
        // Sales dispatch maps to 17, sales prepared invoice to 8, purchase dispatch to 11 and
        // purchase invoice to 1.
        Assert.Equal((17, 8, 11, 1), (Allevik.Platform.Server.OrderConversionRules.Type("sales", "dispatch"), Allevik.Platform.Server.OrderConversionRules.Type("sales", "prepared-invoice"),
            Allevik.Platform.Server.OrderConversionRules.Type("purchases", "dispatch"), Allevik.Platform.Server.OrderConversionRules.Type("purchases", "invoice")));
        // A quote is not a dispatch target and is refused.
        Assert.Throws<ArgumentException>(() => Allevik.Platform.Server.OrderConversionRules.Dispatch("quote"));
        // Dispatch types bill as invoice types: 17 gives 8, 11 gives 1 and 13 gives 3.
        Assert.Equal((8, 1, 3), (DispatchDocumentTypes.InvoiceType(17), DispatchDocumentTypes.InvoiceType(11), DispatchDocumentTypes.InvoiceType(13)));
        // A material voucher that takes stock out is blacklist-checked; one that brings it in is not.
        Assert.Equal((false, true, true), (CustomerBlacklistRules.MaterialVoucherBlocked(12), CustomerBlacklistRules.MaterialVoucherBlocked(20),
            CustomerBlacklistRules.MaterialVoucherBlocked(17)));
    }

    [Fact]
    public void OrderDraftLinesTakeTheirOwnCurrencyAndSkippedLinesAreNamed()
    {
        var draft = new Allevik.Platform.Server.OrderDraft("sales", 0, [
            new OrderLineInput { MaterialId = 1, Quantity = 2, Price = 50, Vat = 20 },
            new OrderLineInput { MaterialId = 2, Quantity = 1, Price = 100, Vat = 10, Discounts = [10, 0, 0, 0, 0, 0] }], new InvoiceCurrency(2, 2m));
        var amounts = Allevik.Platform.Server.OrderCalculations.Calculate(draft);
        Assert.Equal((190m, 29m, 219m), (amounts.Net, amounts.Tax, amounts.Total));
        // Unknown commands are refused; clear-discounts drops the 10%, so the net rises to 100 +
        // 100 = 200.
        Assert.Throws<ArgumentException>(() => Allevik.Platform.Server.OrderCommandRules.Apply(new("unknown", draft)));
        var cleared = Allevik.Platform.Server.OrderCommandRules.Apply(new("clear-discounts", draft));
        Assert.Equal(200m, Allevik.Platform.Server.OrderCalculations.Calculate(cleared).Net);
        // M1 is active and available; M2 carries KalemSevkIptal set to true despite its
        // availability; material 3 has neither a code nor any availability.
        var graph = new Allevik.Platform.Server.OrderGraph([], [
            new() { ["ID"] = 1, ["Kodu"] = "M1", ["WebAvailableQuantity"] = 2m, ["WebAvailableMain"] = 2m },
            new() { ["ID"] = 2, ["Kodu"] = "M2", ["WebAvailableQuantity"] = 2m, ["WebAvailableMain"] = 2m, ["KalemSevkIptal"] = true },
            new() { ["ID"] = 3, ["Kodu"] = "", ["WebAvailableQuantity"] = 0m, ["WebAvailableMain"] = 0m }], []);
        // Skipped lines are named by code, or by id when the code is empty, which gives M2 and 3.
        Assert.Equal(["M2", "3"], Allevik.Platform.Server.OrderSaveStore.SkippedInactive(graph));
        // Title maps a list command to its caption, Admin returns true for repair-realised, and
        // the unknown command drop is refused.
        Assert.Equal("Kalan miktarları sevkten iptal et", OrderListCommandRules.Title("cancel-remaining"));
        Assert.True(OrderListCommandRules.Admin("repair-realised"));
        Assert.Throws<ArgumentException>(() => OrderListCommandRules.Title("drop"));
    }

    [Fact]
    public void VatIncludedCurrencyPriceCountsItsVatOnce()
    {
        // 60 at rate 2 is 120 with 20% VAT in it: 100 net, 20 VAT, the same as the local price 120.
        var line = new OrderLineInput { MaterialId = 1, Quantity = 1, Vat = 20, PriceMode = "currency", ForeignPrice = 60 };
        var amounts = Allevik.Platform.Server.OrderCalculations.Calculate(new("sales", 0, [line], new InvoiceCurrency(2, 2m), VatIncluded: true));
        Assert.Equal((100m, 20m, 120m), (amounts.Net, amounts.Tax, amounts.Total));
    }

    [Fact]
    public void ImportedOrderAmountsAndBatchDraftsReadTheEditorsShapes()
    {
        // Gross is 2 × 100 = 200, the 10% discount is 20, the net is 180, the 20% tax is 36 and
        // the total is 216; with no draft currency, the foreign total is also 216.
        OrderLineInput line = new() { MaterialId = 1, Unit = "ADET", Quantity = 2, Price = 100, Vat = 20, Discounts = [10, 0, 0, 0, 0, 0], PriceMode = "currency" };
        var amounts = Allevik.Platform.Server.OrderEditorService.ImportDecimalAmounts(new Allevik.Platform.Server.OrderDraft("sales", 0, [line]));
        Assert.Equal((200m, 20m, 180m, 36m, 216m, 216m), (amounts.Gross, amounts.Discount, amounts.Net, amounts.Tax, amounts.Total, amounts.ForeignTotal));
        // The import path refuses a VAT-included draft.
        Assert.Throws<ArgumentException>(() => Allevik.Platform.Server.OrderEditorService.ImportDecimalAmounts(new Allevik.Platform.Server.OrderDraft("sales", 0, [line], VatIncluded: true)));
        using var json = System.Text.Json.JsonDocument.Parse("""
{"header":{"Turu":8,"No":"F1","Tarih":"2026-03-01T00:00:00","Vade":"2026-03-31T00:00:00","CariId":5,"BolumKodu":"01","AmbarId":1,"CariSubeId":7,"DovizTuru":2,"DovizKuru":30.5},
 "lines":[{"MalzemeId":9,"Brm":"ADET","Miktar":3,"BrmFiyati":10,"KdvOran":20,"Isk1":5,"BrmSira":1,"BrmCarpani":1}],
 "scope":"1:01:1","orderConversion":{"id":4,"version":"v","target":"invoice"}}
""");
        // The JSON's header and line fields map onto the input: CariSubeId 7 becomes
        // ShippingBranchId, DovizTuru and DovizKuru become the currency, Isk1 becomes the first
        // discount and orderConversion.id becomes Source.Id.
        var input = Allevik.Platform.Server.OrderEditorService.BatchConversionInput(json.RootElement, "invoice");
        Assert.Equal((7, 2, 30.5m, 5m, 4), (input.Document.ShippingBranchId, input.Document.Currency!.Type, input.Document.Currency.Rate, input.Document.Lines[0].Discounts[0], input.Source.Id));
        // Asking for dispatch while the JSON's orderConversion target is invoice is refused.
        Assert.Throws<ArgumentException>(() => Allevik.Platform.Server.OrderEditorService.BatchConversionInput(json.RootElement, "dispatch"));
    }
}

public class TradeServiceTests
{
    // Without a Database section every trade service runs in sample (demo) mode.
    static readonly Microsoft.Extensions.Configuration.IConfiguration Config = new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build();
    static readonly Allevik.Platform.Server.ErpDatabaseSettings Settings = new();
    static readonly Allevik.Platform.Server.ErpIdentityService Identities = new(Settings, new(Config));
    /// <summary>
    /// Settings and Identities are shared by every fact, while Menu builds a fresh FormMenu with
    /// its own HttpContextAccessor on each call.
    /// </summary>
    static Allevik.Platform.Server.FormMenu Menu() => new(new Microsoft.AspNetCore.Http.HttpContextAccessor(), Identities, new(Settings), Settings);

    [Fact]
    public async Task TransportNameIsCheckedBeforeRightsOrDatabase()
    {
        var service = new Allevik.Platform.Server.TransportDirectoryService(Menu(), Identities, Settings);
        // A blank name is refused even though no user or database exists behind the service.
        await Assert.ThrowsAsync<ArgumentException>(() => service.Save("carriers", new(0, " ", "", "", "", "34ABC1", false), default));
    }

    [Fact]
    public void ScopesAndTypeListsFollowAccessAndCompanyFlags()
    {
        // The access lists a customer code containing an apostrophe, department 01 and the id 7.
        var access = new Allevik.Platform.Server.CustomerAccess(false, ["A'1"], ["01"], [7]);
        var scope = new Allevik.Platform.Server.OrderAnalysisStore(null!, "01", 30, access, 5, true, true).OrderScope();
        Assert.Contains("b.BolumKodu IN(N'01')", scope);
        // The apostrophe is doubled inside the N'' literal, so the code stays one SQL string.
        Assert.Contains("N'A''1'", scope);
        // With user 5 and both flags true, the scope also adds b.EkleyenKullaniciId=5.
        Assert.Contains("b.EkleyenKullaniciId=5", scope);
        // An empty department list produces 1=0, which matches no rows.
        Assert.Equal("1=0", new Allevik.Platform.Server.OrderAnalysisStore(null!, "01", 30, access with { Departments = [] }, 0, false, false).ControlDepartments("d"));
        // Sales with both flags true give five dispatch types, and purchases with both false give
        // three.
        Assert.Equal([17, 18, 16, 19, 12], DispatchDocumentTypes.Types("sales", true, true));
        Assert.Equal([11, 15, 12], DispatchDocumentTypes.Types("purchases", false, false));
        Assert.Equal([1, 5, 3], Allevik.Platform.Server.SqlInvoiceReader.Types("purchases", true, true));
        // Direction is -1 for type 18 and +1 for type 13, and CheckBalance(5, -6) raises a card
        // rule error.
        Assert.Equal((-1, 1), (DocumentLotRules.Direction(18), DocumentLotRules.Direction(13)));
        Assert.Throws<CardRuleException>(() => DocumentLotRules.CheckBalance(5, -6));
        // FromOrder gives true, null and false for these three inputs; null appears when the first
        // argument is null and the second is true.
        Assert.True(InvoiceSourceVisibility.FromOrder(false, true, true).Hidden);
        Assert.Null(InvoiceSourceVisibility.FromOrder(null, true, false).Hidden);
        Assert.False(InvoiceSourceVisibility.FromOrder(null, false, false).Hidden);
    }
}

public class TradeRouteTests
{
    // The groups as Main joins them, through the running server signed in with the access key,
    // without a Database section.
    [Fact]
    public async Task JoinedGroupsAnswerThroughTheirOwnCode()
    {
        // The client is signed in with the test access key and no Database section, so data routes
        // answer as the demo.
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(HttpMethod method, string path, string? json = null) => ServerStartTests.Send(http, method, path, json);
        var options = await Send(HttpMethod.Get, "/api/stock-availability/options");
        Assert.Equal(200, options.Item1);
        Assert.Contains("\"demo\":true", options.Item2);
        // An unknown grouping is refused with 400 before any data is read, while a valid request
        // reaches the data step and gets 409.
        Assert.Equal(400, (await Send(HttpMethod.Post, "/api/stock-availability", """{"to":"2026-01-31","warehouses":[],"groupBy":"color"}""")).Item1);
        Assert.Equal(409, (await Send(HttpMethod.Post, "/api/stock-availability", """{"to":"2026-01-31","warehouses":["01"]}""")).Item1);
        // The trucks list answers 400 even for a signed-in user.
        Assert.Equal(400, (await Send(HttpMethod.Get, "/api/transport/trucks")).Item1);
        var costs = await Send(HttpMethod.Get, "/api/import-costs");
        Assert.Equal(200, costs.Item1);
        Assert.Contains("\"writable\":false", costs.Item2);
        // The import-cost list is readable but not writable, and opening a single record answers
        // 403.
        Assert.Equal(403, (await Send(HttpMethod.Get, "/api/import-costs/5")).Item1);
        Assert.Contains("\"success\":false", (await Send(HttpMethod.Get, "/api/document-control/startup")).Item2);
        // Five companies are refused with 400, while one company passes validation and reaches the
        // data step for 409.
        Assert.Equal(400, (await Send(HttpMethod.Post, "/api/consolidated-sales", """{"companies":[1,2,3,4,5],"from":"2026-01-01","to":"2026-01-31"}""")).Item1);
        Assert.Equal(409, (await Send(HttpMethod.Post, "/api/consolidated-sales", """{"companies":[1],"from":"2026-01-01","to":"2026-01-31"}""")).Item1);
        var difference = await Send(HttpMethod.Get, "/api/consignment-difference/options");
        var bill = await Send(HttpMethod.Post, "/api/consignment-difference/bill", """{"scope":"x","customerId":1,"projectId":0}""");
        Assert.Equal(200, difference.Item1);
        Assert.Contains("\"demo\":true", difference.Item2);
        // Billing needs a signed-in user with write rights on 2-2-16, so it is refused before any invoice is generated.
        Assert.Equal(403, bill.Item1);
        // e-Dispatch: an unknown draft format is refused before the service runs; the archive list
        // and an incoming import answer that sample data has no e-dispatches.
        Assert.Equal(400, (await Send(HttpMethod.Post, "/api/electronic-dispatches/send/draft/docx", """{"id":1}""")).Item1);
        // The outgoing list and an incoming import answer 409, but adding type=12 to the import
        // makes it answer 400.
        Assert.Equal(409, (await Send(HttpMethod.Get, "/api/electronic-dispatches/outgoing")).Item1);
        Assert.Equal(409, (await Send(HttpMethod.Get, "/api/electronic-dispatches/incoming/3/import")).Item1);
        Assert.Equal(400, (await Send(HttpMethod.Get, "/api/electronic-dispatches/incoming/3/import?type=12")).Item1);
    }
}

public class ConsignmentTests
{
    [Fact]
    public async Task ConsignmentRoutesAnswerThroughTheirServiceWithoutADatabase()
    {
        var client = await ServerStartTests.SignedIn();
        // Without a database the money list reads nothing; a bad kind or command is refused as 400, a demo write as 403.
        Assert.Equal("{\"scope\":\"demo\",\"rows\":[]}", await client.GetStringAsync("/api/consignment/money"));
        // An unknown materials kind answers 400.
        Assert.Equal(400, (int)(await client.GetAsync("/api/consignment/materials/bogus")).StatusCode);
        // Posts the named command for id 1 in the demo scope.
        var command = (string name) => client.PostAsync("/api/consignment/money/command", new StringContent("{\"scope\":\"demo\",\"command\":\"" + name + "\",\"ids\":[1]}", Encoding.UTF8, "application/json"));
        Assert.Equal(400, (int)(await command("zap")).StatusCode);
        // A known command such as approve passes validation and is refused as a demo write with
        // 403.
        Assert.Equal(403, (int)(await command("approve")).StatusCode);
    }
}
