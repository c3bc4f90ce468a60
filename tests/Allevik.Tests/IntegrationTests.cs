/*
 * xUnit tests that call the server's integration code directly, mostly without a database. They
 * cover partner payload parsers (JSON, XML, Excel-style tables, tab and semicolon text), the rules
 * that turn parsed lines into amounts, units, series and records, customer access checks, and HTTP
 * clients driven by a fake handler that records the request and returns a fixed reply. Tests that
 * need a connection get an unopened SqlConnection or a null transaction, and assert only refusals
 * raised before those are used. A second class goes through the running server and checks that
 * partner routes refuse work when no ERP connection is configured.
 */
using Allevik.Platform.Application;
using Microsoft.AspNetCore.DataProtection;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

/// <summary>
/// Tests share no mutable state. The static LantekActor is read-only, and each test creates its own
/// MayaService handler.
/// </summary>
public class IntegrationTests
{
    [Fact]
    public async Task ImportedGraphForAnotherCompanyIsRefusedBeforeAnythingIsWritten()
    {
        // A row stamped with another company fails the first pass, so no connection is touched.
        var graph = new ImportedRecordGraph([new ImportedGraphRecord("CariHareketleri", "ID", new() { ["SirketKodu"] = "02" })]);
        // ThrowsAsync requires exactly ErpAccessDeniedException. Any other error from the unopened
        // connection or the null transaction would therefore fail the test. The caller's company
        // "01" differs from the record's "02".
        await Assert.ThrowsAsync<ErpAccessDeniedException>(() =>
            ErpImportedRecordGraphWriter.Write(new Microsoft.Data.SqlClient.SqlConnection(), null!, "01", graph, 30, default));
    }

    [Fact]
    public void DalberaSlipsParseIntoDocumentsThatCarryTheirSlip()
    {
        // The order is parsed with 1 as the second argument and the cash slips below with 3. The
        // order exposes Order and the cash slip exposes Cash.
        var order = DalberaImport.Parse("""[{"Oid":"o-1","SlipNo":"S1","ActualDate":"2026-03-02T00:00:00","CurrentAccountCode":"C9","CurrentAccountCustomCode4":" C4 ","CurrentAccountName":"Kara","StaffERPCode":"P1","Description":"not","Items":[{"ProductCode":"M1","Quantity":2,"BaseQuantity":24,"UnitPrice":118,"VATInc":true,"VAT":18,"ProductUnitName":"koli","Dis1":10,"Dis6":10,"Dis7":10}]}]""", 1).Single();
        // Customer comes from CurrentAccountCustomCode4 with its spaces trimmed ("C4"), not from
        // CurrentAccountCode "C9". Date is the ActualDate day.
        Assert.Equal(("S1", "o-1", "C4", "Kara", "P1", new DateTime(2026, 3, 2)), (order.Number, order.Reference, order.Customer, order.CustomerName, order.StaffErp, order.Date));
        // Validate returns nothing, so the test relies on it not throwing for this well-formed
        // order.
        DalberaRules.Validate(order);
        // Order! asserts that the parse filled the order part of the document.
        var line = order.Order!.Items[0];
        // Rates 6 and 7 compound into the sixth: 1 - 0.9 × 0.9 = 19 %.
        Assert.Equal([10m, 0m, 0m, 0m, 0m, 19m], DalberaRules.Discounts(line));
        // The slip says "koli" while the card holds "KOLI", so the unit lookup must ignore case
        // and return the card's spelling.
        Dictionary<string, object?> units = new() { ["Brm1"] = "adet", ["Brm2"] = "KOLI" };
        // An order keeps the slip's unit; the VAT-inclusive 118 becomes 100 net.
        Assert.Equal(new DalberaUnit("KOLI", 2m, 100m), DalberaRules.Unit(units, line, false));
        // An invoice is written in the first unit with the base quantity: 2 × 100 over 24 pieces.
        var invoiceUnit = DalberaRules.Unit(units, line, true);
        // Price is per piece, so it is multiplied back by 24 and rounded to 10 places before
        // comparing. 200 / 24 does not divide evenly in decimal, and 8.333… × 24 only comes back
        // to 200 after rounding.
        Assert.Equal(("adet", 24m, 200m), (invoiceUnit.Name, invoiceUnit.Quantity, Math.Round(invoiceUnit.Price * 24m, 10)));

        // Only one of the two slips comes back from Parse, which Single enforces. The E1 customer
        // below shows that the kept slip is k-1.
        var cash = DalberaImport.Parse("""[{"Oid":"k-1","IO":1,"SlipNo":"K1","Amount":50,"CurrentAccountERPCode":"E1"},{"Oid":"k-2","IO":0}]""", 3).Single();
        // For a cash slip, Customer comes from CurrentAccountERPCode, and CashAmount gives the
        // Amount 50 unchanged.
        Assert.Equal(("E1", 50m), (cash.Customer, DalberaRules.CashAmount(cash.Cash!)));
        // A cash slip without a date, or a slip of another mode, is refused.
        Assert.Throws<ArgumentException>(() => DalberaRules.Validate(cash));
        // The with expression copies the valid order and changes only Mode, so the mode check is
        // the only thing tested.
        Assert.Throws<ArgumentException>(() => DalberaRules.Validate(order with { Mode = 2 }));
        // RecordNumber trims the manual number: " 7 " becomes "7".
        Assert.Equal("7", DalberaRules.RecordNumber(order with { ManualNumber = " 7 " }));
    }

    [Fact]
    public void DalberaSheetHeadersInAsciiCapitalsStillFindTheirCells()
    {
        // DalberaExcelTable takes header names and string rows, and ToTable builds a disposable
        // DataTable. The headers are written in capitals without Turkish letters, which the
        // aliases must still match.
        using var table = new DalberaExcelTable(["CARI KOD", "BIRIM FIYAT (KDV DAHIL)"], [["C1", "12,5"]]).ToTable();
        // GetCellValue receives the alias list for a logical field instead of a single column
        // name.
        var cells = new DalberaExcelCells(table);
        // GetCellValue returns the raw text "12,5", comma included, without parsing a number.
        Assert.Equal("12,5", cells.GetCellValue(table.Rows[0], DalberaExcelAliases.Transfer["fiyat"]));
        Assert.Equal("C1", cells.GetCellValue(table.Rows[0], DalberaExcelAliases.Transfer["cariKodu"]));
    }

    [Fact]
    public void DalberaAmountWithSeveralThousandsDotsReadsWhole()
    {
        // With several dots, a final group of three digits reads as thousands: 1.000.000 gives one
        // million. A final group of two digits is kept as decimals: 1.234.56 gives 1234.56.
        using var table = new DalberaExcelTable(["Fiyat"], [["1.000.000"], ["1.234.56"]]).ToTable();
        var cells = new DalberaExcelCells(table);
        Assert.Equal(1000000m, cells.GetDecimalValue(table.Rows[0], "Fiyat"));
        Assert.Equal(1234.56m, cells.GetDecimalValue(table.Rows[1], "Fiyat"));
    }

    [Fact]
    public void DalberaExcelRowsKeepTheCustomersIdentityNumber()
    {
        // One document number, B1, must give exactly one group with one row. Groups also receives
        // an empty options object and the document date.
        var table = new DalberaExcelTable(["Belge No", "Cari Kodu", "TC Kimlik No", "Miktar"], [["B1", "C1", "12345678901", "1"]]);
        var customer = Assert.Single(DalberaExcelRules.Groups(table, new(), new DateTime(2026, 3, 2))).Rows.Single().Customer;
        // The test expects the 11-digit identity number kept as text and Individual set to true.
        Assert.Equal(("12345678901", true), (customer.IdentityNumber, customer.Individual));
    }

    [Fact]
    public void ImportedInvoiceRulesGiveDirectionMovementAndDue()
    {
        // Document types 8 and 6 count as outgoing and type 3 does not. MovementType maps 8 to 28.
        Assert.True(ErpSimpleInvoiceRules.Outgoing(8));
        Assert.True(ErpSimpleInvoiceRules.Outgoing(6));
        Assert.False(ErpSimpleInvoiceRules.Outgoing(3));
        Assert.Equal(28, ErpSimpleInvoiceRules.MovementType(8));
        // The afternoon time checks that Due drops the time of day. The date part plus a 30-day
        // term gives midnight 30 days later.
        var date = new DateTime(2026, 1, 10, 15, 0, 0);
        Assert.Equal(new DateTime(2026, 2, 9), ErpSimpleInvoiceRules.Due(date, date, 30));
        // With a null term, the due date is the input date unchanged, time of day included.
        Assert.Equal(date, ErpSimpleInvoiceRules.Due(date, date, null));
        // Traced from the expected result: quantity 3 at price 10 gives 30, and the first discount
        // of 10 % leaves a net of 27. Tax at 20 % is 5.4, and the total is 32.4.
        var amounts = ErpSimpleInvoiceRules.Amounts(new SimpleImportedInvoiceLine(3, "adet", 10, 20, [10, 0, 0, 0, 0, 0], 0, 0, 0, "", 0, null));
        Assert.Equal((10m, 27m, 5.4m, 32.4m), (amounts.Price, amounts.Net, amounts.Tax, amounts.Total));
    }

    [Fact]
    public void ImportRowsFollowTheUsersCustomerAccess()
    {
        // Access is restricted to authority code Y1 and department D1, and customer type 4 is
        // hidden, as the assertions below show.
        var access = new CustomerAccess(false, ["Y1"], ["D1"], [4]);
        // An empty BolumKodu is accepted, so a blank department does not count as outside D1.
        Assert.True(OrderImportService.Allowed(new Dictionary<string, object?> { ["YetkiKodu"] = "Y1", ["BolumKodu"] = "" }, access));
        // One mismatched field is enough for a refusal; the other keys are simply absent.
        Assert.False(OrderImportService.Allowed(new Dictionary<string, object?> { ["YetkiKodu"] = "Y2" }, access));
        Assert.False(OrderImportService.Allowed(new Dictionary<string, object?> { ["BolumKodu"] = "D2" }, access));
        // A hidden customer type counts only for customer rows.
        Dictionary<string, object?> typed = new() { ["Turu"] = (short)4 };
        Assert.False(OrderImportService.Allowed(typed, access, true));
        Assert.True(OrderImportService.Allowed(typed, access, false));
        // Unrestricted access accepts a code that is outside every list.
        Assert.True(OrderImportService.Allowed(new Dictionary<string, object?> { ["YetkiKodu"] = "Z" }, access with { Unrestricted = true }));
        // Predicate builds SQL from the alias, the parameter name and the schema prefix. It binds
        // the company twice and requires the row's CARIKOD to exist as a customer code of that
        // company.
        Assert.Equal("f.SirketKodu=@c AND EXISTS(SELECT 1 FROM dbo.Cariler mc WHERE mc.SirketKodu=@c AND mc.Kodu=f.CARIKOD)", MobileCollectionCompany.Predicate("f", "@c", "dbo."));
    }

    [Fact]
    public async Task SheetBridgeRefusesUnknownWorkAndBrokenFiles()
    {
        // Each case gives ArgumentException: an unknown operation, content "%%" that is not
        // base64, and three bytes that are not a workbook.
        await Assert.ThrowsAsync<ArgumentException>(() => OrderImportBridge.Run(new { operation = "other", content = "", extension = ".xlsx" }, default));
        await Assert.ThrowsAsync<ArgumentException>(() => OrderImportBridge.Run(new { operation = "sheet-native", content = "%%", extension = ".xlsx" }, default));
        await Assert.ThrowsAsync<ArgumentException>(() => OrderImportBridge.Run(new { operation = "sheet-native", content = Convert.ToBase64String([1, 2, 3]), extension = ".xls" }, default));
    }
    /// <summary>
    /// Fake HTTP handler that stores the last request for inspection and answers every call with
    /// status 200 and the fixed reply, so clients run without a network.
    /// </summary>
    sealed class MayaService(string reply) : HttpMessageHandler
    {
        /// <summary>
        /// Set by SendAsync and stays null until the client sends a request.
        /// </summary>
        internal HttpRequestMessage? Request;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Request = request;
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(reply) });
        }
    }

    [Fact]
    public async Task MayaListsOneDaysCollectionsAndRefusesAFailedReply()
    {
        // The reply nests items under data.data.EtReceivables.item. The single receivable must
        // give a single document.
        var service = new MayaService("""{"status":200,"data":{"data":{"EtReceivables":{"item":[{"DocumentNo":"D1","ReceiptNo":"R1","InvoiceDate":"2026-03-02T00:00:00","CustomerNo":"C1","Amount":50,"PaymentMethod":1}]}}}}""");
        var documents = await new MayaClient(new HttpClient(service)).ListDay("http://127.0.0.1:5199/maya", "k1", "u", "p", 2, new DateTime(2026, 3, 2), true, CancellationToken.None);
        var document = Assert.Single(documents);
        // Id is built from the day, the 2 passed in, and a trailing 0. Number, customer and total
        // are copied from DocumentNo, CustomerNo and Amount.
        Assert.Equal(("2026-03-02:2:0", "D1", "C1", 50m), (document.Id, document.Number, document.Customer, document.Total));
        // The client keeps the /maya path of the base address and appends receivables to it.
        Assert.Equal("/maya/receivables", service.Request!.RequestUri!.AbsolutePath);
        // The key is sent in an X-Api-Key header.
        Assert.Equal("k1", service.Request.Headers.GetValues("X-Api-Key").Single());
        // The HTTP status is 200, but the reply's own status field is 500, which must still raise
        // CardRuleException.
        await Assert.ThrowsAsync<CardRuleException>(() => new MayaClient(new HttpClient(new MayaService("""{"status":500}"""))).ListDay("http://127.0.0.1:5199", "k1", "", "", 0, DateTime.Today, false, CancellationToken.None));
        // Address refuses an ftp scheme.
        Assert.Throws<ArgumentException>(() => MayaClient.Address("ftp://127.0.0.1"));
    }

    [Fact]
    public async Task NextrackKeepsEachInvoiceWithoutANumberOnceOverTheDays()
    {
        // Neither invoice has an invoiceNumber, and the handler returns the same reply to every
        // request. If the client asks day by day over the two-day range, it sees both invoices
        // repeatedly. The result must still hold each one once, in the order 10 then 20.
        var service = new MayaService("""{"success":true,"data":[{"invoiceDate":"2026-03-02T10:00:00","customerName":"A","totalAmount":10},{"invoiceDate":"2026-03-02T11:00:00","customerName":"B","totalAmount":20}]}""");
        var documents = await new NextrackClient(new HttpClient(service)).List("http://127.0.0.1:5199", "k1", false, new DateTime(2026, 3, 2), new DateTime(2026, 3, 3), CancellationToken.None);
        Assert.Equal([10m, 20m], documents.Select(d => d.Total));
    }

    [Fact]
    public void SdrInvoiceDetailsNeedTheirCardsAndVisionPlusPicksTheElectronicSeries()
    {
        // The same card dictionary is passed for both card arguments.
        Dictionary<string, object?> detail = new() { ["Brm"] = "adet", ["Miktar"] = 2m, ["BrmFiyati"] = 5m, ["KdvOran"] = 20m, ["Net"] = 10m, ["AmbarKodu"] = "A" }, header = new() { ["No"] = "F1" }, card = new() { ["Kodu"] = "K" };
        var invoice = SdrRecordRules.Invoice(detail, header, card, card, null);
        // A missing salesperson becomes an empty string and a missing discount becomes 0.
        Assert.Equal(("F1", 2m, "", 0m), (invoice.Row!["FATURA_NO"], invoice.Row["MIKTAR"], invoice.Row["PLASIYER_KODU"], invoice.Row["ISKONTO_1"]));
        // Without the first card, the result has no row.
        Assert.Null(SdrRecordRules.Invoice(detail, header, null, card, null).Row);
        // A copy of the detail with a null VAT rate gives an Error naming KdvOran. The original
        // detail stays unchanged for the other calls.
        Assert.Contains("KdvOran", SdrRecordRules.Invoice(new Dictionary<string, object?>(detail) { ["KdvOran"] = null }, header, card, card, null).Error);
        Dictionary<string, object?> company = new() { ["EfaturaKullanicisi"] = true };
        // Kind 0, with the e-invoice flag set on both the record and the company, gives series 16
        // and counter 1. Kind 1 with an empty record gives 3 and 18.
        Assert.Equal((16, 1), VisionPlusFinancialRules.Series(0, new Dictionary<string, object?> { ["Efatura"] = true }, company));
        var dispatch = VisionPlusFinancialRules.Series(1, new Dictionary<string, object?>(), company);
        Assert.Equal((3, 18), (dispatch.SeriesNumber, dispatch.SeriesCounter));
    }
    [Fact]
    public void PanoramaSmartConnectAsksForOrdersWithTheSourcesLoginAndRefusesAFailedReply()
    {
        var source = new PanoramaRow { ["ScAktif"] = true, ["DistKodu"] = "12", ["KullaniciAdi"] = "u", ["Sifre"] = "s", ["FirmaKodu"] = 3, ["Yil"] = 2026 };
        var orders = new PanoramaQuery(7, new DateTime(2026, 3, 1), new DateTime(2026, 3, 2));
        // PanoramaQuery carries a mode and a date range. The same source is enabled for mode 7 and
        // not for mode 0.
        Assert.True(PanoramaSmartConnect.Enabled(source, orders));
        Assert.False(PanoramaSmartConnect.Enabled(source, orders with { Mode = 0 }));
        // Flattening the request XML into a local-name-to-value map lets the test read fields at
        // any depth. ToDictionary would throw if two elements shared a local name.
        var body = PanoramaSmartConnect.Request(source, orders).Descendants().ToDictionary(e => e.Name.LocalName, e => e.Value);
        Assert.Equal(("VIEWSIPARISGENERIC", "u", "12"), (body["Tabloadi"], body["strUserName"], body["lngDistributorKod"]));
        // The criteria text filters on BYTDURUM = 0.
        Assert.Contains("BYTDURUM = 0", body["Kriter"]);
        // AddressText trims the text and adds an https scheme when none is given.
        Assert.Equal("https://panorama.example", PanoramaSmartConnect.AddressText(" panorama.example "));
        var failed = System.Xml.Linq.XDocument.Parse("<r><GetBytesEntitySetWithPacketLoginResult><IsSuccess>false</IsSuccess><ResultString>kapalı</ResultString></GetBytesEntitySetWithPacketLoginResult></r>");
        // A result with IsSuccess false becomes a CardRuleException whose message is the
        // ResultString text.
        Assert.Equal("kapalı", Assert.Throws<CardRuleException>(() => PanoramaSmartConnect.Parse(failed, query: orders)).Message);
    }
    [Fact]
    public void PanoramaStoreBuildsOneInvoiceRecordPerLineAndRefusesUnmappedCodes()
    {
        // The store gets an unopened connection and a null transaction, and the test expects Build
        // to turn an invoice row into XML without them.
        var store = new PanoramaStore(new Microsoft.Data.SqlClient.SqlConnection(), null!, 30);
        var source = new PanoramaRow { ["ServisVersiyonu"] = 1, ["DistKodu"] = "12", ["KullaniciAdi"] = "u", ["DepoKodu"] = "D1" };
        var line = new PanoramaRow { ["PanoramaReturnProductCode"] = "P9", ["MalzemeBirim"] = "adet", ["Miktar"] = 2m, ["Isk1"] = 10m };
        // The invoice carries the same line twice, and each line must yield its own
        // clsFaturaGeneric record.
        var invoice = new PanoramaRow { ["No"] = "F1", ["Turu"] = 9, ["PanoramaReturnCustomerCode"] = "C7", ["PanoramaDepotIntegrationCode"] = "E1", ["Lines"] = new List<PanoramaRow> { line, line } };
        var sales = new PanoramaQuery(12, new DateTime(2026, 3, 1), new DateTime(2026, 3, 2));
        var records = store.Build(sales, source, invoice).Descendants(PanoramaWire.Ns + "clsFaturaGeneric").ToList();
        Assert.Equal(2, records.Count);
        // In mode 12, invoice type 9 gives Tur 5. Unit, product code and customer code come from
        // the Panorama fields, and discount 10 is written as "10".
        Assert.Equal(("5", "adet", "P9", "C7", "10"), ((string)records[0].Element(PanoramaWire.Ns + "Tur")!, (string)records[0].Element(PanoramaWire.Ns + "Urunbirim")!,
            (string)records[0].Element(PanoramaWire.Ns + "Urunkod")!, (string)records[0].Element(PanoramaWire.Ns + "MusteriKod")!, (string)records[0].Element(PanoramaWire.Ns + "Iskyuzde1")!));
        // Mode 13 with invoice type 3 gives Tur 2.
        Assert.Equal("2", (string)store.Build(sales with { Mode = 13 }, source, new PanoramaRow(invoice) { ["Turu"] = 3 }).Descendants(PanoramaWire.Ns + "Tur").First());
        // A line without a Panorama product code is refused, and the message names its MalzemeKodu
        // M1.
        Assert.Contains("M1", Assert.Throws<CardRuleException>(() => store.Build(sales, source, new PanoramaRow(invoice) { ["Lines"] = new List<PanoramaRow> { line, new() { ["MalzemeKodu"] = "M1" } } })).Message);
        // A missing depot integration code is refused.
        Assert.Throws<CardRuleException>(() => store.Build(sales, source, new PanoramaRow(invoice) { ["PanoramaDepotIntegrationCode"] = null }));
        Assert.Throws<CardRuleException>(() => store.Build(sales with { Mode = 11 }, source, new PanoramaRow { ["CariKodu"] = "K1" }));
        // Mode 7 is refused as a wrong argument, not as a rule failure.
        Assert.Throws<ArgumentException>(() => store.Build(sales with { Mode = 7 }, source, invoice));
    }

    [Fact]
    public async Task EvrimPostingRefusesABadModeAnUnconfirmedRunAndTheDemo()
    {
        // The service gets null dependencies, default settings and an empty configuration. These
        // tests reach only checks that run before those are used.
        var accounting = new AccountingVoucherService(null!, null!, new ErpDatabaseSettings(), new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        var post = new EvrimPostingCommand(5, "s", "v", true, false, "F1", "manual");
        // NumberMode "standard" is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => accounting.EvrimPost(post with { NumberMode = "standard" }, CancellationToken.None));
        // An unconfirmed post or delete is refused before anything is read.
        Assert.Contains("onay", (await Assert.ThrowsAsync<CardRuleException>(() => accounting.EvrimPost(post with { Confirmed = false }, CancellationToken.None))).Message);
        Assert.Contains("onay", (await Assert.ThrowsAsync<CardRuleException>(() => accounting.EvrimUnpost(post with { Confirmed = false }, true, CancellationToken.None))).Message);
        // The delete preview sends no confirmation; without a database it meets the demo refusal.
        foreach (var call in new Func<Task<object>>[] { () => accounting.EvrimUnpost(post with { Confirmed = false }, false, CancellationToken.None), () => accounting.EvrimPreview(5, CancellationToken.None), () => accounting.EvrimPost(post, CancellationToken.None) })
            Assert.Contains("Örnek ortam", (await Assert.ThrowsAsync<CardRuleException>(call)).Message);
    }

    [Fact]
    public void EvrimPoolLinesReadTurkishAmountsAndKeepTheirPastedRow()
    {
        // The leading newline makes the data line row 2, so Row counts pasted lines including
        // blank ones. The account "120.01" stays text, while the debit 1.234,56 is read with a dot
        // for thousands and a comma for decimals.
        var line = Assert.Single(EvrimImportRules.Parse("\nFT\tD1\t02.03.2026\t120.01\tA1\tF9\tNavlun\tB\t1.234,56\tx\tT1\t123"));
        Assert.Equal((2, new DateTime(2026, 3, 2), "120.01", 1234.56m, 0m), (line.Row, line.Date, line.Account, line.Debit, line.Credit));
        // A line with only two fields is refused.
        Assert.Throws<ArgumentException>(() => EvrimImportRules.Parse("FT\tD1"));
    }

    /// <summary>
    /// Read-only actor for the Lantek import test. The command's Scope must equal LantekActor.Scope
    /// for Run to go on.
    /// </summary>
    static readonly IntegrationImportContext LantekActor = new("01", 1, 5, "u", "U", "D1", new CustomerAccess(true, [], [], []), "98-014-03");

    [Fact]
    public async Task LantekNewImportRefusesAnotherScopeABadSelectionAndAForgedTicketBeforeTheDatabase()
    {
        // The ephemeral provider keeps its keys in memory, so only tickets it protected can be
        // read back.
        var store = new LantekNewImportStore(new Microsoft.Data.SqlClient.SqlConnection(), LantekActor, 30, new EphemeralDataProtectionProvider().CreateProtector("t"));
        var source = new LantekNewSourceData("J1", [], [], [], "v", "s", "");
        var input = new LantekNewImportCommand(LantekActor.Scope, "J1", "v", 7, [0]);
        // Fail is the revalidation callback. Reaching it would throw InvalidOperationException,
        // turning each expected refusal into the wrong exception type.
        Task Fail(int _) => throw new InvalidOperationException("no revalidation before the database");
        // A different scope string gives status 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<CardRuleException>(() => store.Run(input with { Scope = "6:1:01:98-014-03" }, source, false, default, _ => Fail(0)))).Status);
        // An empty selection is refused as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => store.Run(input with { Selected = [] }, source, false, default, _ => Fail(0)));
        // Version "x" is not a protected ticket, so a confirmed run is refused with a message
        // containing "geçersiz".
        var forged = await Assert.ThrowsAsync<CardRuleException>(() => store.Run(input with { Version = "x", Confirmed = true }, source, true, default, _ => Fail(0)));
        Assert.Contains("geçersiz", forged.Message);
    }

    [Fact]
    public async Task LantekSourceImageOpensOnlyUnderItsScopeAndSettings()
    {
        var protector = new EphemeralDataProtectionProvider().CreateProtector("images");
        // A unique temporary name keeps parallel runs apart. The leading bytes are what make Read
        // report image/png.
        var path = Path.Combine(Path.GetTempPath(), "lantek-" + Guid.NewGuid().ToString("N") + ".png");
        await File.WriteAllBytesAsync(path, [0x89, 0x50, 0x4E, 0x47, 1, 2]);
        try
        {
            // The ticket ties the file name and folder to session s1 and settings version v1.
            var ticket = LantekNewSourceImage.Ticket(Path.GetFileName(path), Path.GetTempPath(), "s1", "v1", protector);
            var (bytes, type) = await LantekNewSourceImage.Read(ticket, "s1", "v1", protector, default);
            // All 6 bytes come back, with the PNG content type.
            Assert.Equal((6, "image/png"), (bytes.Length, type));
            // Settings saved anew or another session invalidate the ticket.
            await Assert.ThrowsAsync<CardRuleException>(() => LantekNewSourceImage.Read(ticket, "s1", "v2", protector, default));
            await Assert.ThrowsAsync<CardRuleException>(() => LantekNewSourceImage.Read(ticket, "s2", "v1", protector, default));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void LantekSettingsKeepClearOrProtectThePasswordAndNeedServerAndDatabase()
    {
        var protector = new EphemeralDataProtectionProvider().CreateProtector("lantek");
        Dictionary<string, object?> stored = new() { ["Sifre"] = "old" };
        // The command gives the server with spaces around it and no password.
        var command = new LantekSettingsCommand("v", " srv ", "LANTEK", "sa");
        var kept = OrderImportService.LantekSettingsValues(command, stored, protector);
        // The server is trimmed, and the stored password "old" is kept because no new one is
        // given.
        Assert.Equal(("srv", "old"), (kept["Sunucu"], kept["Sifre"]));
        // ClearPassword wins over a supplied password and stores an empty string.
        Assert.Equal("", OrderImportService.LantekSettingsValues(command with { Password = "new", ClearPassword = true }, stored, protector)["Sifre"]);
        // A new password is stored protected, and unprotecting it gives back "new".
        Assert.Equal("new", protector.Unprotect((string)OrderImportService.LantekSettingsValues(command with { Password = "new" }, stored, protector)["Sifre"]!));
        // A blank database name is refused.
        Assert.Throws<ArgumentException>(() => OrderImportService.LantekSettingsValues(command with { Database = " " }, stored, protector));
    }

    [Fact]
    public void MedicaCollectionsBecomeBankOrCashVouchersThatCreditOrDebitTheCustomer()
    {
        var actor = new ImportedRecordActor("01", "B1", 7, "Ada", new DateTime(2026, 3, 2));
        Dictionary<string, object?> customer = new() { ["Adi"] = "Kara" };
        // Builds a paid collection: 100 in USD worth 3250 TL, with an optional return payment
        // type.
        Allevik.Platform.Application.Medica.CollectionIntegrationModel.Root Paid(string type, string? back = null) => new()
        {
            Id = 345, PaidAmount = 100, ExchangedAmount = 3250, Currency = new() { IsoCode = "USD" },
            PaymentType = new() { Name = type }, ReturnPaymentType = back is null ? null : new() { Name = back }
        };
        // A transfer is an incoming EFT (2): bank voucher, its movement, and the customer credited
        // with the TL amount (entry 72, pointing at the movement); the paid 100 is the foreign amount.
        var bank = MedicaCollectionRules.Build(new MedicaDocument(1, 0, null, Paid("Havale")), "B-1", 9, 4, customer, new Dictionary<string, object?> { ["ID"] = 5 }, actor, false);
        Assert.Equal(["BankaFisleri", "BankaHareketleri", "CariHareketleri"], bank.Records.Select(r => r.Table));
        // Ozelkod is "MDS-" plus the collection id 345 padded to twelve digits. BankaId is the
        // bank row's ID 5.
        Assert.Equal(((short)2, 3250m, 5, "MDS-000000000345"), ((short)bank.Records[0].Values["Turu"]!, (decimal)bank.Records[0].Values["Tutar"]!, (int)bank.Records[0].Values["BankaId"]!, bank.Records[0].Values["Ozelkod"]));
        var entry = bank.Records[2];
        // The customer entry credits 3250, debits nothing, and carries the 100 as its foreign
        // amount. Its single reference points at record 1, the bank movement.
        Assert.Equal((72, 3250m, 0m, 100m, 1), ((int)entry.Values["Turu"]!, (decimal)entry.Values["Alacak"]!, (decimal)entry.Values["Borc"]!, (decimal)entry.Values["DovizTutar"]!, entry.References.Single().Record));
        // A cash refund is a cash payment (2) out of the box that debits the customer.
        var refund = MedicaCollectionRules.Build(new MedicaDocument(1, 0, null, Paid("İade", "Nakit")), "K-1", 9, 4, customer, new Dictionary<string, object?> { ["ID"] = 6 }, actor, true);
        // A cash refund has no separate movement record, only the voucher and the customer entry.
        Assert.Equal(["KasaFisleri", "CariHareketleri"], refund.Records.Select(r => r.Table));
        // The cash voucher credits 3250 and the customer entry debits 3250.
        Assert.Equal(((short)2, 3250m, 3250m), ((short)refund.Records[0].Values["Turu"]!, (decimal)refund.Records[0].Values["Alacak"]!, (decimal)refund.Records[1].Values["Borc"]!));
    }

    [Fact]
    public void ImportPreviewKeepsLongAndDoubleNumbers()
    {
        // Value turns an anonymous object into a dictionary with camel-case keys, keeping the long
        // and double types unconverted.
        var row = Assert.IsType<Dictionary<string, object?>>(ErpImportPresentation.Value(new { Count = 5L, Rate = 1.5 }));
        Assert.Equal(5L, row["count"]);
        Assert.Equal(1.5, row["rate"]);
    }

    [Fact]
    public void NextrackNullAmountsCountAsZero()
    {
        using var json = System.Text.Json.JsonDocument.Parse("""{"invoiceNumber":"F1","invoiceDate":"2026-03-02T00:00:00","totalAmount":null,"lines":[{"productName":"Un","quantity":2,"unitPrice":10,"discountAmount":null}]}""");
        // Parse can return null, hence the "!". A range that covers the invoice date lets this
        // invoice through.
        var invoice = NextrackImport.Parse(json.RootElement, false, new DateTime(2026, 3, 1), new DateTime(2026, 3, 2))!;
        // The null totalAmount and discountAmount read as 0, while quantity and unit price keep
        // their values.
        Assert.Equal((0m, 2m, 10m, 0m), (invoice.Total, invoice.Lines[0].Quantity, invoice.Lines[0].Price, invoice.Lines[0].Discount));
    }

    [Fact]
    public void PelbetraPaymentCodeTooLongForADueDateLeavesTheInvoiceDate()
    {
        // The payment code 30-60-90-120 gives no single term, so the due date stays the invoice
        // date.
        var xml = "<SALES_INVOICES><INVOICE><NUMBER>F1</NUMBER><DATE>02.03.2026</DATE><PAYMENT_CODE>30-60-90-120</PAYMENT_CODE></INVOICE></SALES_INVOICES>";
        var invoice = Assert.Single(PelbetraXmlImport.Documents(System.Text.Encoding.ASCII.GetBytes(xml), 0)).Invoice!;
        Assert.Equal(new DateTime(2026, 3, 2), invoice.VadeTarihi);
    }

    [Fact]
    public void PelbetraAmountWithADecimalCommaReadsAsDecimals()
    {
        // Three spellings: a comma decimal, a dot decimal, and dotted thousands with a comma
        // decimal.
        var xml = "<SALES_INVOICES><INVOICE><NUMBER>F1</NUMBER><DATE>02.03.2026</DATE><TOTAL_NET>12,50</TOTAL_NET><TOTAL_GROSS>12.50</TOTAL_GROSS><TOTAL_VAT>1.234,56</TOTAL_VAT></INVOICE></SALES_INVOICES>";
        var invoice = Assert.Single(PelbetraXmlImport.Documents(System.Text.Encoding.ASCII.GetBytes(xml), 0)).Invoice!;
        Assert.Equal((12.50m, 12.50m, 1234.56m), (invoice.NetTutar, invoice.BrutTutar, invoice.KdvTutar));
    }

    [Fact]
    public void LiperLinesNeedACodeAPastDayAndOneLinePerPersonAndDay()
    {
        var today = new DateTime(2026, 3, 2);
        // Both semicolons and tabs split fields. The blank line still counts, so P2 is row 3, and
        // a missing out time gives an empty Out.
        var lines = LiperImportStore.Parse("P1;01.03.2026;08:00;17:30\r\n\nP2\t02.03.2026\t09:15", today);
        Assert.Equal([(1, "P1", "17:30"), (3, "P2", "")], lines.Select(l => (l.Row, l.Code, l.Out)));
        // A day after today is refused.
        Assert.Throws<ArgumentException>(() => LiperImportStore.Parse("P1;03.03.2026;08:00", today));
        // A time that is not written as hh:mm is refused.
        Assert.Throws<ArgumentException>(() => LiperImportStore.Parse("P1;01.03.2026;8 am", today));
        // A second line for the same person and day is refused.
        Assert.Throws<ArgumentException>(() => LiperImportStore.Parse("P1;01.03.2026;08:00\nP1;01.03.2026;09:00", today));
    }

    [Fact]
    public void EtiEsgoReadsALowercaseCashFileAndDropsTheDiscountOfARejectedRow()
    {
        // The cash file's DATE and AMOUNT become Date and SourceTotal.
        var cash = Assert.Single(EtiEsgoImport.Parse(System.Text.Encoding.UTF8.GetBytes("<SD_TRANSACTIONS><SD_TRANSACTION><DATE>02.03.2026</DATE><AMOUNT>50</AMOUNT></SD_TRANSACTION></SD_TRANSACTIONS>"), "nakit.xml", 3, new DateTime(2026, 3, 3)));
        Assert.Equal((new DateTime(2026, 3, 2), 50m), (cash.Date, cash.SourceTotal));
        // Builds a transaction from a type, a code and an optional discount; every other field is
        // fixed.
        EtiEsgoTransaction Row(string type, string code, string discount = "") => new(type, code, "", "1", "10", "10", discount, "20", "", "", "", "");
        var document = cash with { Transactions = [Row("0", "M1"), Row("0", "M2"), Row("2", "", "5")] };
        // M2 is not taken, so the discount row after it is dropped instead of landing on M1.
        var line = Assert.Single(EtiEsgoImport.Lines(document, (i, _) => i != 1));
        // The filter refuses index 1, so M1 is the only line kept.
        Assert.Equal("M1", line.Code);
        // All six discounts stay zero, so the 5 from the dropped row did not reach M1.
        Assert.Equal(new decimal[6], line.Discounts);
    }
}

// The integration group as Main joins it, through the running server signed in with the access key,
// without a Database section.
public class IntegrationRouteTests
{
    [Fact]
    public async Task EachPartnerAnswersThroughItsOwnCodeAndNeedsTheErpConnection()
    {
        // The client comes back already signed in with the access key.
        var client = await ServerStartTests.SignedIn();
        // With no Database section configured, each partner's context route must answer 400 with
        // the ERP connection message.
        foreach (var partner in new[] { "liper", "dalbera", "dalbera-excel", "elektra", "eti-esgo", "evrim", "kolaybi", "koska", "maya", "medica", "nextrack", "pdm", "pelbetra", "sdr", "visionplus", "lantek-new" })
        {
            var response = await client.GetAsync($"/api/integrations/{partner}/context");
            // Pairing the partner with the status makes a failing assertion show which partner
            // broke.
            Assert.Equal((partner, System.Net.HttpStatusCode.BadRequest), (partner, response.StatusCode));
            Assert.Contains("ERP bağlantısı", await response.Content.ReadAsStringAsync());
        }
        // Evrim's accounting routes go through the voucher service, which refuses the sample data.
        Assert.Equal(409, (int)(await client.GetAsync("/api/integrations/evrim/accounting/5/preview")).StatusCode);
        // A non-numeric id does not match the accounting route and gives 404.
        Assert.Equal(404, (int)(await client.GetAsync("/api/integrations/evrim/accounting/x/preview")).StatusCode);
        // A Lantek job request with no parameters is a bad request.
        Assert.Equal(400, (int)(await client.GetAsync("/api/integrations/lantek-new/job")).StatusCode);
        // An unknown b2b guide name gets a message saying the guide was not found.
        Assert.Contains("B2b rehberi bulunamadı", await (await client.GetAsync("/api/integrations/b2b/bogus")).Content.ReadAsStringAsync());
    }
}
