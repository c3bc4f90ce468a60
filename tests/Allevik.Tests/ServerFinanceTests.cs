/*
 * Checks finance-side server rules without a database: e-ledger archive names and contents, the
 * transformation export's default period and journal range, journal numbering ranges, POS currency
 * defaults and live bank balance matching. The later facts build stores over a SqlConnection that
 * is never opened, or services with null dependencies and an empty configuration. So each refusal
 * they expect has to come from input checks or the demo path before any query. Ledger and Zip
 * build the in-memory archive that the reading fact hands to ELedgerArchiveDocument.Read.
 */
using System.IO.Compression;
using System.Text;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class ServerFinanceTests
{
    [Fact]
    public void LedgerArchiveNamesFollowTheGibPattern()
    {
        // A GIB- prefix with kind YB parses as approved and picks the berat.xslt template, while a
        // bare name with kind Y picks yevmiye.xslt.
        var name = ELedgerArchiveDocument.ParseName("GIB-1234567890-202401-YB-000001.zip");
        Assert.Equal(("1234567890", "202401", "YB", true, "berat.xslt"), (name.TaxNumber, name.Period, name.Kind, name.Approved, name.Template));
        Assert.Equal("yevmiye.xslt", ELedgerArchiveDocument.ParseName("1234567890-202401-Y-000001.zip").Template);
        // The GIB- prefix paired with kind Y is refused, and a period month of 13 fails the name
        // check as well.
        Assert.Throws<ArgumentException>(() => ELedgerArchiveDocument.ParseName("GIB-1234567890-202401-Y-000001.zip"));
        Assert.Throws<ArgumentException>(() => ELedgerArchiveDocument.ParseName("1234567890-202413-Y-000001.zip"));
    }

    [Fact]
    public void LedgerArchiveIsReadOnlyForTheCompanyAndItsPeriod()
    {
        var zip = Zip("1234567890-202401-Y-000001.xml", Ledger("1234567890", "2024-01-01", "2024-01-31"));
        // Read takes the archive name, the zip bytes and the company tax number, and XmlName
        // reports the entry found, here the archive name ending in .xml.
        var document = ELedgerArchiveDocument.Read("1234567890-202401-Y-000001.zip", zip, "1234567890");
        Assert.Equal("1234567890-202401-Y-000001.xml", document.XmlName);
        Assert.Contains("defter", Encoding.UTF8.GetString(document.Xml()));
        // The same archive read for another tax number is refused, since the identifier inside the
        // XML is 1234567890.
        Assert.Throws<ArgumentException>(() => ELedgerArchiveDocument.Read("1234567890-202401-Y-000001.zip", zip, "9999999999"));
        // This XML covers February while the name says 202401, so the period check refuses it even
        // though the name and tax number agree.
        var wrongPeriod = Zip("1234567890-202401-Y-000001.xml", Ledger("1234567890", "2024-02-01", "2024-02-29"));
        Assert.Throws<ArgumentException>(() => ELedgerArchiveDocument.Read("1234567890-202401-Y-000001.zip", wrongPeriod, "1234567890"));
    }

    [Fact]
    public void LedgerExportStartsAtTheRightPeriodAndTheFirstExportedJournal()
    {
        // Three months before March is December; the month after it is January of the same year.
        var period = Allevik.Platform.Application.ETransformationRules.DefaultPeriod(new DateOnly(2024, 3, 10));
        Assert.Equal((2024, 1), (period.Year, period.Month));
        // Only the id, journal number and status vary between lines; every other value stays
        // fixed.
        Allevik.Platform.Contracts.LedgerLine Line(int id, int? journal, int status) => new(id, id, "F" + id, journal, status, new DateTime(2024, 1, 5), 4, null, "D1", "120.01", "Alıcılar", "120", "Alıcılar", 100, 0, 100, "not", null, "u", null);
        // A cancelled line without a journal number is not exported, so it cannot be the first.
        var csv = Allevik.Platform.Application.ETransformationRules.Csv(period, "1234567890", [Line(1, null, 1), Line(2, 5, 0)], 0, false);
        Assert.Equal((5, 5), (csv.FirstJournal, csv.LastJournal));
    }

    [Fact]
    public void JournalNumberingRefusesBadRangesAndNumbersBeyondInt()
    {
        // An end date before the start date is refused.
        Assert.Throws<ArgumentException>(() => JournalNumberingStore.Validate(new(new DateTime(2024, 2, 1), new DateTime(2024, 1, 1), 0)));
        // With a second argument of 2, a start of int.MaxValue - 2 passes but int.MaxValue - 1 is
        // refused, so the limit falls where the start plus that argument would pass int.MaxValue.
        Assert.Throws<ArgumentException>(() => JournalNumberingStore.Validate(new(new DateTime(2024, 1, 1), new DateTime(2024, 1, 31), int.MaxValue - 1), 2));
        JournalNumberingStore.Validate(new(new DateTime(2024, 1, 1), new DateTime(2024, 1, 31), int.MaxValue - 2), 2);
    }

    [Fact]
    public void PosCurrencyDefaultsFillLocalCurrencyAndForeignAmount()
    {
        // A line whose second to fourth values are all zero comes back with 1, 1 and a foreign
        // amount equal to the amount, 100.
        Assert.Equal(new CustomerVoucherLine(100, 1, 1, 100), PosCurrencyDefaults.Save(new CustomerVoucherLine(100, 0, 0, 0)));
        // A zero foreign amount is derived as amount divided by rate, 1000 / 25 = 40, while a
        // foreign amount already given, 7, is kept.
        Assert.Equal(40m, PosCurrencyDefaults.Save(new CustomerVoucherLine(1000, 2, 25, 0)).ForeignAmount);
        Assert.Equal(7m, PosCurrencyDefaults.Save(new CustomerVoucherLine(1000, 2, 25, 7)).ForeignAmount);
    }

    /// <summary>
    /// Minimal e-ledger XML carrying only the tax identifier and the covered period, the two values
    /// Read checks against the company and the archive name.
    /// </summary>
    static string Ledger(string tax, string start, string end) => $"""
        <defter xmlns="http://www.edefter.gov.tr" xmlns:gl-cor="http://www.xbrl.org/int/gl/cor/2006-10-25" xmlns:xbrli="http://www.xbrl.org/2003/instance">
          <xbrli:identifier>{tax}</xbrli:identifier>
          <gl-cor:documentInfo><gl-cor:entriesType>journal</gl-cor:entriesType><gl-cor:periodCoveredStart>{start}</gl-cor:periodCoveredStart><gl-cor:periodCoveredEnd>{end}</gl-cor:periodCoveredEnd></gl-cor:documentInfo>
        </defter>
        """;

    static byte[] Zip(string entry, string xml)
    {
        using var memory = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the archive; the archive is disposed at
        // the end of this block, writing its central directory, before ToArray copies a complete
        // zip.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(xml);
        return memory.ToArray();
    }

    [Fact]
    public void LiveAccountsMatchOnlyOneCurrencyCompatibleAccount()
    {
        // copies is passed for both count arguments, so a value of 2 stands for a local account
        // found twice.
        BankLiveBalanceRow Local(string integration = "A1", string currency = "TL", int copies = 1) => new(1, "102.01", "Banka", "v", integration, "B1", currency, 10m, new DateTime(2026, 1, 2), copies, copies);
        // The remote account is in TRY while the default local one is TL; the first assertion
        // shows the two count as the same currency.
        var remote = new[] { new BankLiveAccount("A1", "B1", "1", "TRY", 250m, new DateTime(2026, 1, 3)) };
        Assert.Equal(("Hazır", 250m), (BankLiveMatcher.Match(Local(), remote, "other").State, BankLiveMatcher.Match(Local(), remote, "other").Balance));
        // When the local account appears twice, the state says more than one account matches and
        // no balance is given.
        Assert.Equal(("Birden fazla hesap eşleşiyor", (decimal?)null), (BankLiveMatcher.Match(Local(copies: 2), remote, "other").State, BankLiveMatcher.Match(Local(copies: 2), remote, "other").Balance));
        Assert.Equal("Döviz türü uyuşmuyor", BankLiveMatcher.Match(Local(currency: "USD"), remote, "other").State);
        // An empty integration id under the vomsis provider reads as not mapped.
        Assert.Equal("Hesap eşleştirilmemiş", BankLiveMatcher.Match(Local(integration: ""), remote, "vomsis").State);
        // A remote bank date of 1 January, earlier than the local row's 2 January, reads as stale
        // bank data.
        Assert.Equal("Banka veri tarihi eski", BankLiveMatcher.Match(Local(), [remote[0] with { BankDate = new DateTime(2026, 1, 1) }], "other").State);
    }

    [Fact]
    public async Task CurrencyTypeChangesAreRefusedBeforeAnyWrite()
    {
        // The connection has no connection string, so reaching the database would fail with a
        // different exception than the ArgumentException expected.
        var store = new CurrencyTypeStore(new Microsoft.Data.SqlClient.SqlConnection(), "01", 30, "1:3:01:currency-types");
        Task Mutate(Allevik.Platform.Application.CurrencyTypeChange[]? rows, int? id, bool reset) => store.Mutate("v", rows, id, reset, 1, "u", (_, _) => Task.CompletedTask, CancellationToken.None);
        // Exactly one of save, delete and defaults; codes filled and unique (case-insensitive).
        await Assert.ThrowsAsync<ArgumentException>(() => Mutate(null, null, false));
        // Rows given together with a delete id are refused.
        await Assert.ThrowsAsync<ArgumentException>(() => Mutate([], 3, false));
        // "usd" and "USD " collide once trimmed and compared without case, and a blank code is
        // refused too.
        await Assert.ThrowsAsync<ArgumentException>(() => Mutate([new() { Kodu = "usd" }, new() { Kodu = "USD " }], null, false));
        await Assert.ThrowsAsync<ArgumentException>(() => Mutate([new() { Kodu = " " }], null, false));
    }

    [Fact]
    public async Task BankStoresRefuseBadInputBeforeTheDatabase()
    {
        using var connection = new Microsoft.Data.SqlClient.SqlConnection();
        var bank = new BankContext("01", 3, 1, "u", new CustomerAccess(true, [], [], []));
        // The verify delegate throws InvalidOperationException, so reaching it would break the
        // ArgumentException assertions; the input checks must run first.
        var closing = new SpecialAccountClosingStore(connection, bank, false, 30, () => throw new InvalidOperationException("verify"), null);
        // Two shapes are refused: equal second and third values with no amount, and different
        // values with a zero amount.
        await Assert.ThrowsAsync<ArgumentException>(() => closing.Execute(new(5, 7, 7, null, "v"), CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => closing.Execute(new(5, 7, 8, 0m, "v"), CancellationToken.None));
        var mapping = new BankMappingStore(connection, bank, 30);
        // A list that repeats a value in another case is refused, and changing the fifth value
        // from 2 to 54 is refused as well.
        await Assert.ThrowsAsync<ArgumentException>(() => mapping.Save(new(0, "1:01:3", "v", 1, 2, ["EFT", "eft"]), CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => mapping.Save(new(0, "1:01:3", "v", 1, 54, ["EFT"]), CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => new BankTrackingStore(connection, bank, 30, false, false, false).List("dbs-records", 0, CancellationToken.None));
        // A cheque collection through the bank (type 3, operation 4) must name the operation it is.
        var cheques = new ChequeReceiptStore(connection, new ChequeReceiptContext(bank, false, false), 30, () => { });
        // Each assertion below changes one thing in this input: operation 9 instead of 4, or the
        // same line given twice.
        var input = new Allevik.Platform.Application.ChequeReceiptInput(0, 3, 4, "B1", "manual", "01", 0, 2, new DateTime(2026, 1, 5), 0, null, [new(9, 1)]);
        await Assert.ThrowsAsync<ArgumentException>(() => cheques.SaveOperation(input with { Operation = 9 }, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => cheques.SaveOperation(input with { Lines = [new(9, 1), new(9, 1)] }, CancellationToken.None));
    }

    [Fact]
    public async Task AccountingAnswersConflictWithoutADatabase()
    {
        var config = new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build();
        // The null dependencies are never touched: with no database settings, List throws
        // CardRuleException with status 409, and the income service's Open refuses the same way.
        var accounting = new AccountingVoucherService(null!, null!, new ErpDatabaseSettings(), config);
        var error = await Assert.ThrowsAsync<Allevik.Platform.Application.CardRuleException>(() => accounting.List(CancellationToken.None, null, null));
        Assert.Equal(409, error.Status);
        await Assert.ThrowsAsync<Allevik.Platform.Application.CardRuleException>(() => new AccountingIncomeService(null!, null!, new ErpDatabaseSettings(), accounting).Open(CancellationToken.None));
    }
}
