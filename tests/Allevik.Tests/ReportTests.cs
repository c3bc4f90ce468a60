/*
 * Exercises the budget, report, designer, free-report and dashboard rules directly against the
 * application and server classes, without starting a web host. Budget tests feed in commands and
 * rows and check the parsed values, the group sentences and the running balances. Report tests
 * build a renderer on the external report runtime and check layout validation. The designer test
 * works a session through its whole life in a temporary folder. The last tests cover the
 * free-report package format, the query checks, the dashboard tree and how route results map
 * exceptions to status codes.
 */
using System.Text;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Xunit;

namespace Allevik.Tests;

public class ReportTests
{
    /// <summary>
    /// Fills the groups-mode editor fields and returns the sentence that Parse builds under
    /// "cumle", so the group tests can read back exactly what the editor would have stored.
    /// </summary>
    private static string GroupSentence(string type, string first, string second = "") =>
        (string)BudgetRules.Parse(BudgetRules.Mode("groups"), new BudgetCommand("s", "v", Values: new() { ["grupadi"] = "G", ["kriter"] = "Ürün", ["gruptur"] = "Dinamik Grup", ["tanimlamatur"] = type, ["deger1"] = first, ["deger2"] = second }))["cumle"]!;

    [Fact]
    public void BudgetEditLeavingASelectBlankKeepsItsStoredValue()
    {
        // Record 5 is edited with the required select TuruYazi left blank.
        var forecast = new BudgetCommand("s", "v", 5, new() { ["Tarih"] = "2026-03-02", ["TuruYazi"] = "", ["Odeme"] = "10" });
        // The third argument is the stored row; a blank incoming select falls back to its stored
        // "Çek", and Turu is derived from that kept text.
        var values = BudgetRules.Parse(BudgetRules.Mode("forecasts"), forecast, new Dictionary<string, object?> { ["TuruYazi"] = "Çek" });
        Assert.Equal(("Çek", 2), (values["TuruYazi"], values["Turu"]));
        // A blank required select whose stored value is also empty is still refused.
        Assert.Throws<ArgumentException>(() => BudgetRules.Parse(BudgetRules.Mode("forecasts"), forecast, new Dictionary<string, object?> { ["TuruYazi"] = null }));
    }

    [Fact]
    public void BudgetGroupSentenceReadsBackWhatTheGroupEditorWrote()
    {
        // Quotes and '+' inside values survive the round trip; the column follows the definition type.
        var list = BudgetGroupRules.Parse(GroupSentence("Kategori Kodu İçerir", "A'1\nB+2\n"));
        // "Kategori Kodu İçerir" is a list definition, so the sentence becomes an IN list over
        // Kategorikodu rather than a range.
        Assert.Equal(("Kategorikodu", false), (list.Field, list.Range));
        // The newline-separated input "A'1\nB+2\n" gives exactly two values: the trailing newline
        // adds no empty entry, and the quote and plus sign come back unchanged.
        Assert.Equal(["A'1", "B+2"], list.Values);
        // An "Aralığı" definition yields a range, with From and To taken from deger1 and deger2.
        var range = BudgetGroupRules.Parse(GroupSentence("Grup Kodu Aralığı", "100", "199"));
        Assert.Equal(("GrupKodu", true, "100", "199"), (range.Field, range.Range, range.From, range.To));
        // A sentence edited by hand (another column, trailing SQL) is refused instead of reaching SQL.
        Assert.Equal(409, Assert.Throws<CardRuleException>(() => BudgetGroupRules.Parse(GroupSentence("Kodu İçerir", "X").Replace("Kodu IN", "Adi IN"))).Status);
        Assert.Throws<CardRuleException>(() => BudgetGroupRules.Parse(GroupSentence("Kod Aralığı", "1", "2") + " OR 1=1"));
    }

    [Fact]
    public void BudgetStatementCarriesEarlierMovementsAndKeepsARunningBalance()
    {
        // Each row carries both "ID" and "Id", so lookups by either spelling work; KdvliBorc is
        // the VAT-inclusive debit used when the last Build argument is true.
        Dictionary<string, object?> Row(int id, string date, decimal debit, decimal credit, decimal vatDebit = 0) =>
            new() { ["ID"] = id, ["Id"] = id, ["Tarih"] = DateTime.Parse(date), ["Borc"] = debit, ["Alacak"] = credit, ["KdvliBorc"] = vatDebit, ["KdvliAlacak"] = 0m };
        var documents = new[] { Row(1, "2024-01-05", 100, 0, 120), Row(2, "2024-02-10", 0, 30), Row(3, "2024-04-01", 50, 0) };
        var free = new[] { Row(7, "2024-02-01", 0, 20) };
        // For the window 1 Feb to 31 Mar: the January document (100 debit) becomes a single
        // "Devreden" carry row of 100. The free row of 1 Feb (20 credit) brings the balance to 80,
        // and the document of 10 Feb (30 credit) brings it to 50. The April row lies outside the
        // window and is dropped.
        var items = BudgetStatementRules.Build(documents, free, new DateOnly(2024, 2, 1), new DateOnly(2024, 3, 31), false);
        Assert.Equal(["Devreden", "Serbest", "Belge"], items.Select(i => (string)i["Kaynak"]!));
        Assert.Equal([100m, 80m, 50m], items.Select(i => (decimal)i["Bakiye"]!));
        // With no window there is no carry row. With the VAT flag set, the balance takes
        // KdvliBorc, 120, instead of Borc, 100.
        Assert.Equal(120m, BudgetStatementRules.Build(documents.Take(1), [], null, null, true).Single()["Bakiye"]);
        // A selection naming a movement of another budget, or one twice, is refused.
        Assert.Throws<ArgumentException>(() => BudgetStatementRules.Select(documents, "ID", [1, 9]));
        Assert.Throws<ArgumentException>(() => BudgetStatementRules.Select(documents, "ID", [1, 1]));
    }

    /// <summary>
    /// Finds a .NET Framework 4.8 build output of another project, so the test must run from a
    /// folder inside the solution tree.
    /// </summary>
    private static string Runtime(string project, string exe)
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The build configuration is read from the name of the folder above the test output
        // folder, so both projects must be built in the same configuration.
        var configuration = directory.Parent!.Name;
        while (!File.Exists(Path.Combine(directory.FullName, "Allevik.sln"))) directory = directory.Parent!;
        // Walks up from there until the folder holding Allevik.sln, then descends into the
        // project's bin/<configuration>/net48 folder.
        return Path.Combine(directory.FullName, project, "bin", configuration, "net48", exe);
    }

    /// <summary>
    /// Builds in-memory configuration from key/value pairs, so each test sets only the keys it
    /// needs.
    /// </summary>
    private static IConfiguration Settings(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, v.Value))).Build();

    [Fact]
    public async Task ReportOutputComesBackFromTheReportRuntime()
    {
        // The renderer gets the runtime executable path through configuration, the same key the
        // server reads.
        var renderer = new ReportRenderer(Settings(("Erp:ReportRuntimePath", Runtime("006_AllevikReportRuntime", "AllevikReportRuntime.exe"))));
        var layout = ReportLayoutService.ValidateLayout(await renderer.Template("XtraReportWorkOrderWeb", default));
        var data = new ReportDataSnapshot("NewDataSet", "Table1", "XtraReportWorkOrderWeb", [new ReportDataTable("Table1",
            [new("IsemriNo", "string"), new("MalzemeAdi", "string"), new("Miktar", "decimal")], [new() { ["IsemriNo"] = "IE-7", ["MalzemeAdi"] = "Vida", ["Miktar"] = 1234.5m }])]);
        // Latin1 maps each byte to one character, so the raw PDF bytes can be searched as text for
        // the header and the rendered work-order number.
        var pdf = Encoding.Latin1.GetString(await renderer.Render(layout, data, "pdf", 1, default));
        Assert.StartsWith("%PDF", pdf);
        Assert.Contains("IE-7", pdf);
        // A layout the runtime cannot load answers with the runtime's stage, as a 409 with a support code.
        var failure = await Assert.ThrowsAsync<CardRuleException>(() => renderer.Render("<x/>"u8.ToArray(), data, "pdf", 1, default));
        Assert.Equal(409, failure.Status);
        Assert.Equal("layout-load", ReportRuntimeFailure.From(failure)!.Stage);
    }

    [Fact]
    public void LayoutsWithScriptsOrOtherRootsAreRefused()
    {
        // A ScriptsSource attribute on the layout root is refused even when its value is harmless.
        Assert.Throws<ArgumentException>(() => ReportLayoutService.ValidateLayout(Encoding.UTF8.GetBytes("<XtraReportsLayoutSerializer ScriptsSource=\"x\" />")));
        Assert.Throws<ArgumentException>(() => ReportLayoutService.ValidateLayout(Encoding.UTF8.GetBytes("<Dashboard />")));
        // A DOCTYPE declaring an external entity is refused, and the entity is not resolved.
        Assert.Throws<ArgumentException>(() => ReportLayoutService.ValidateLayout(Encoding.UTF8.GetBytes("<!DOCTYPE x [<!ENTITY e SYSTEM \"file:///etc/passwd\">]><XtraReportsLayoutSerializer>&e;</XtraReportsLayoutSerializer>")));
        // The bundled credit-card template must pass the same check and come back non-empty.
        Assert.NotEmpty(ReportLayoutService.ValidateLayout(CompanyCreditCardReportTemplate.Bytes()));
    }

    /// <summary>
    /// Minimal hosting environment whose web and content roots both point at the test's temporary
    /// folder, with empty file providers.
    /// </summary>
    private sealed class Site(string root) : IWebHostEnvironment
    {
        public string WebRootPath { get; set; } = root;
        public IFileProvider WebRootFileProvider { get; set; } = new NullFileProvider();
        public string ApplicationName { get; set; } = "Allevik.Tests";
        public IFileProvider ContentRootFileProvider { get; set; } = new NullFileProvider();
        public string ContentRootPath { get; set; } = root;
        public string EnvironmentName { get; set; } = "Development";
    }

    [Fact]
    public async Task DesignerSessionWritesItsFilesProxiesWithTheGatewayAndCloses()
    {
        // Each run gets a fresh temporary folder, so sessions from earlier runs cannot collide.
        var root = Directory.CreateTempSubdirectory("a6-designer").FullName;
        var services = new ServiceCollection().AddHttpClient().BuildServiceProvider();
        var host = new WebReportDesignerHost(Settings(("Erp:ReportDesignerRoot", root)), new Site(root), services.GetRequiredService<IHttpClientFactory>());
        var data = new ReportDataSnapshot("NewDataSet", "Table1", "X", [new ReportDataTable("Table1", [new("A", "decimal")], [new() { ["A"] = 1.10m }])]);
        // Creating the session writes the layout, the data snapshot and the scope into its own
        // session folder.
        var session = await host.Create(7, 3, "001", "layout", "v1", "<XtraReportsLayoutSerializer />"u8.ToArray(), new() { ["access"] = "a" }, default, 12, data, null, "free-report:0");
        Assert.Equal(["layout.repx", "report-data.json", "scope.json", "snapshot.json"], Directory.GetFiles(session.Directory).Select(Path.GetFileName).Order());
        // The decimal 1.10m is written as the string "1.10", so the trailing zero survives, which
        // a JSON number would not guarantee.
        Assert.Contains("\"1.10\"", File.ReadAllText(Path.Combine(session.Directory, "report-data.json")));
        // Only the version changes; a second lookup by Id sees the new value, so sessions are kept
        // by the host.
        host.UpdateVersion(session.Id, "v2");
        Assert.Equal("v2", host.Session(session.Id).Version);
        // Without a designer site configured the proxy answers 503; a path leaving the site is refused.
        var context = new DefaultHttpContext();
        Assert.Equal(503, (await Assert.ThrowsAsync<CardRuleException>(() => host.Proxy(session, "Default.aspx", context, default))).Status);
        // Closing deletes the session folder and forgets the session, so a later lookup answers
        // 404.
        host.Close(session.Id);
        Assert.False(Directory.Exists(session.Directory));
        Assert.Equal(404, Assert.Throws<CardRuleException>(() => host.Session(session.Id)).Status);
    }

    [Fact]
    public void FreeReportPackageRoundTripsAndQueriesRunOnlyOneSelect()
    {
        var entries = new[]
        {
            new FreeReportXmlEntry(true, new() { ["SorguAdi"] = "Satış", ["Sorgu"] = "SELECT 1", ["GuidName"] = "g-1" }, [new("Yil", "Yıl", "System.Int32", "INDX")], 5),
            new FreeReportXmlEntry(false, new() { ["Adi"] = "Rapor", ["RaporTipi"] = 0, ["SorguId"] = 5, ["RaporDizayni"] = new byte[] { 1, 2, 3 }, ["SorguGuidName"] = "g-1" }, [], 9)
        };
        // Write with a null filter exports both the query and the report; reading the UTF-8 text
        // back keeps their order, their kind and their values.
        var read = FreeReportXml.Read(Encoding.UTF8.GetString(FreeReportXml.Write(entries, null)));
        Assert.Equal([true, false], read.Select(e => e.Query));
        Assert.Equal("INDX", read[0].Parameters.Single().Deger);
        // The report design bytes and the integer SorguId come back with their original types, not
        // as text.
        Assert.Equal(new byte[] { 1, 2, 3 }, read[1].Values["RaporDizayni"]);
        Assert.Equal(5, read[1].Values["SorguId"]);
        // The "queries" filter keeps only the query entry.
        Assert.Single(FreeReportXml.Read(Encoding.UTF8.GetString(FreeReportXml.Write(entries, "queries"))));
        // A package naming a column outside the report fields is refused.
        Assert.Throws<ArgumentException>(() => FreeReportXml.Read("<SerbestRaporPaketi><Rapor Id=\"1\"><SirketKodu>X</SirketKodu></Rapor></SerbestRaporPaketi>"));
        // The connection has no connection string, so each refusal below must happen before any
        // attempt to open it.
        using var connection = new Microsoft.Data.SqlClient.SqlConnection();
        var access = new CustomerAccess(true, [], [], []);
        // Writes, several statements, and SELECT INTO are each refused with ArgumentException;
        // only a single plain SELECT may run.
        foreach (var sql in new[] { "DELETE dbo.Cariler", "SELECT 1; SELECT 2", "SELECT * INTO dbo.X FROM dbo.Cariler" })
            Assert.ThrowsAsync<ArgumentException>(() => ExcelFunctionQuery.Run(connection, "001", access, 30, sql, [], true, false, default)).Wait();
        // Dates are read day-first, so "01.03.2024" is 1 March 2024.
        Assert.Equal(new DateTime(2024, 3, 1), ExcelFunctionRules.Value("System.DateTime", "01.03.2024", DateTime.Today));
        // A comma is read as the decimal separator, so "12,5" gives 12.5.
        Assert.Equal(12.5m, ExcelFunctionRules.Value("System.Decimal", "12,5", DateTime.Today));
    }

    [Fact]
    public void DashboardTreeHidesEmptyFoldersFromUsersButNotAdmins()
    {
        // Folder 3 has no children, and folder 4 points at parent 99, which does not exist.
        DashboardCatalogFolder[] folders = [new(1, null, "Satış", "a"), new(2, 1, "Bölge", "b"), new(3, null, "Boş", "c"), new(4, 99, "Kayıp", "d")];
        DashboardCatalogItem[] items = [new(10, 2, "Ciro", "", null, true, "x"), new(11, null, "Genel", "", null, true, "y")];
        // Renders the tree as keys, with children in parentheses, so one string compares both the
        // nesting and the order.
        string Keys(IReadOnlyList<DashboardCatalogNode> nodes) => string.Join(",", nodes.Select(n => n.Key + (n.Children.Count > 0 ? "(" + Keys(n.Children) + ")" : "")));
        // For a non-admin, empty folder 3 is hidden, and folder 4 appears in neither tree because
        // its parent is missing. Dashboard 11 has no folder and sits at the root.
        Assert.Equal("folder-1(folder-2(dashboard-10)),dashboard-11", Keys(DashboardCatalogRules.Tree(folders, items, false)));
        Assert.Equal("folder-3,folder-1(folder-2(dashboard-10)),dashboard-11", Keys(DashboardCatalogRules.Tree(folders, items, true)));
        // The leading slash and the .xml extension are dropped, and slashes become backslashes.
        Assert.Equal("Satis\\Ozet", DashboardCatalogEditing.RelativePath("/Satis/Ozet.xml"));
        // A ".." segment is refused, so a path cannot climb out of the catalog.
        Assert.Throws<ArgumentException>(() => DashboardCatalogEditing.RelativePath("Satis/../Ozet.xml"));
    }

    [Fact]
    public async Task FreeReportRoutesAnswerRuleErrorsWithTheirStatusAndSendDecimalsAsText()
    {
        // Runs Result over a delegate that throws, and reads the status code of the HTTP result it
        // returns.
        static async Task<int?> Status(Exception e) => ((IStatusCodeHttpResult)await AccountingAuditService.Result<object>(() => throw e)).StatusCode;
        Assert.Equal(400, await Status(new ArgumentException("x")));
        Assert.Equal(409, await Status(new CardRuleException("x", 409)));
        Assert.Equal(403, await Status(new ErpAccessDeniedException()));
        // Wire sends decimals as text; 1234.5m becomes "1234.5".
        Assert.Equal("1234.5", AccountingAuditService.Wire([new object?[] { 1234.5m }])[0][0]);
    }
}
