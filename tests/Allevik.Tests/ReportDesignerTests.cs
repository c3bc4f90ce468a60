/*
 * Starts the designer site once per test class over a temporary root, then drives it the way the
 * server's gateway does: each test writes a session folder, sends the session and gateway headers,
 * and reads back the files the site writes into that folder. `DesignerSite` owns the server
 * process and the root. Its constructor must finish, with the site answering, before any test
 * runs. `Post` replays a page's hidden fields, so every form post first costs a GET of the same
 * page. `Command` layers the page callback on top of `Post`. The tests cover the layout designer
 * and the grid, pivot, dashboard, spreadsheet and filter-only free reports.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Allevik.Tests;

/// <summary>
/// Serves the built designer site (004) with 004_Allevik/serve.sh on a free 127.0.0.1 port over a
/// runtime root of its own, and sends the requests the server's WebReportDesignerHost forwards.
/// </summary>
public sealed class DesignerSite : IDisposable
{
    /// <summary>
    /// The constructor writes this value to gateway.key and `Request` sends it by default, so a
    /// request passes the gateway only when the two agree.
    /// </summary>
    public const string Secret = "test-gateway-secret";
    /// <summary>
    /// Every file the fixture creates, including the copied site and all sessions, lives under this
    /// one root, which `Dispose` deletes recursively.
    /// </summary>
    public readonly string Root = Directory.CreateTempSubdirectory("allevik-designer").FullName;
    public readonly HttpClient Http;
    private readonly Process host;

    public DesignerSite()
    {
        // Walks up from the test output folder until it reaches the folder holding the solution
        // file, so the site and script paths resolve from any build output depth.
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "Allevik.sln"))) repo = repo.Parent!;
        var source = Path.Combine(repo.FullName, "004_Allevik", "site");
        // The site is copied rather than served in place so its web.config can be rewritten
        // without touching the repository copy.
        var site = Directory.CreateDirectory(Path.Combine(Root, "site")).FullName;
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(site, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var config = Path.Combine(site, "web.config");
        // Points the AllevikDesignerRoot setting at this fixture's root, which is where the site
        // then looks for gateway.key and session folders.
        File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "key=\"AllevikDesignerRoot\" value=\"[^\"]*\"", $"key=\"AllevikDesignerRoot\" value=\"{Root}\""));
        File.WriteAllText(Path.Combine(Root, "gateway.key"), Secret);
        // Binding to port 0 lets the operating system pick a free loopback port; the listener is
        // stopped at once so the server can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        // Runs serve.sh with the port and the copied site folder; standard output and error are
        // redirected so the server's output does not mix with the test run.
        host = Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(repo.FullName, "004_Allevik", "serve.sh")}\" {port} \"{site}\"") { RedirectStandardOutput = true, RedirectStandardError = true })!;
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(120) };
        for (var wait = Stopwatch.StartNew(); ; Thread.Sleep(500))
        {
            // A header-less request to Default.aspx returns Forbidden once the site is up and its
            // gateway is checking requests, so Forbidden is the ready signal. Connection failures
            // surface as AggregateException from `.Result` and are ignored, and any other status
            // keeps the loop polling every 500 ms.
            try { using var answer = Http.GetAsync("Default.aspx").Result; if (answer.StatusCode == HttpStatusCode.Forbidden) break; }
            catch (AggregateException) { }
            // Gives up after 90 seconds of polling rather than hanging the whole test class.
            if (wait.Elapsed > TimeSpan.FromSeconds(90)) throw new TimeoutException("The designer site did not start.");
        }
    }

    /// <summary>A session folder as WebReportDesignerHost.Create writes it.</summary>
    public string Session(string kind, int type, string layout = "", bool filterOnly = false)
    {
        // The "N" format gives 32 hex digits with no hyphens, the shape the tests use for real
        // session ids.
        var id = Guid.NewGuid().ToString("N");
        var directory = Directory.CreateDirectory(Path.Combine(Root, "sessions", id)).FullName;
        // The type argument appears both here in reportScope and in snapshot.json, and the
        // free-report tests pick grid, pivot, dashboard or spreadsheet by it (1 to 4).
        File.WriteAllText(Path.Combine(directory, "scope.json"), JsonSerializer.Serialize(new { kind, sessionId = id, userId = 7, companyId = 1, company = "001", reportScope = "free-report:" + type, layoutId = 5, erp = false }));
        File.WriteAllText(Path.Combine(directory, "layout.repx"), layout);
        File.WriteAllText(Path.Combine(directory, "snapshot.json"), JsonSerializer.Serialize(new { freeReport = true, filterOnly, type, name = "Satış", editable = true, access = "x" }));
        // Three rows shared by every free-report test: Tutar 1200.5 and 99.99 in region Ege and
        // 500 in Marmara. The pivot, filter and grid assertions are worked out from these numbers.
        File.WriteAllText(Path.Combine(directory, "report-data.json"), """
            {"DataSetName":"NewDataSet","DataMember":"Table1","ReportClass":"XtraReportBosSerbestRapor","Tables":[{"Name":"Table1",
             "Columns":[{"Name":"Cari","Type":"string"},{"Name":"Bolge","Type":"string"},{"Name":"Tutar","Type":"decimal"}],
             "Rows":[{"Cari":"Özgür Ltd","Bolge":"Ege","Tutar":1200.5},{"Cari":"Ilgaz Gıda","Bolge":"Ege","Tutar":99.99},{"Cari":"Kaya AŞ","Bolge":"Marmara","Tutar":500}]}]}
            """);
        // The id is both the folder name under sessions and the value of the session header, so
        // `PathOf` and `Request` can find the same session.
        return id;
    }

    public string PathOf(string session, string name) => Path.Combine(Root, "sessions", session, name);

    /// <summary>
    /// Both headers go on every request; a wrong secret can be passed to test that the gateway
    /// refuses it.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string session, string page, string secret = Secret)
    {
        var request = new HttpRequestMessage(method, page);
        request.Headers.Add("X-Allevik-Designer-Session", session);
        request.Headers.Add("X-Allevik-Designer-Gateway", secret);
        return request;
    }

    /// <summary>
    /// Uses the synchronous `Send`, so tests run without async code and each call blocks until the
    /// whole response is in.
    /// </summary>
    public HttpResponseMessage Get(string session, string page, string secret = Secret) => Http.Send(Request(HttpMethod.Get, session, page, secret));

    /// <summary>Opens the page, then posts its hidden fields back with the given ones, as its form does.</summary>
    public HttpResponseMessage Post(string session, string page, params (string Name, string Value)[] fields)
    {
        // The page is fetched first because its form state lives in hidden inputs that the POST
        // has to return.
        var html = Get(session, page).Content.ReadAsStringAsync().Result;
        // The pattern matches only hidden inputs written with attributes in the order type, name,
        // id, value, and values are HTML-decoded so `FormUrlEncodedContent` re-encodes them once.
        // A duplicate name makes `ToDictionary` throw.
        var form = Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
        // Given fields override a scraped field of the same name or are added when absent, e.g. a
        // button name such as Action0 that the page has no hidden input for.
        foreach (var (name, value) in fields) form[name] = value;
        var request = Request(HttpMethod.Post, session, page);
        request.Content = new FormUrlEncodedContent(form);
        return Http.Send(request);
    }

    /// <summary>Runs a page command through its callback (FreeReportCommands.PerformCallback) and returns the result.</summary>
    public string Command(string session, string action, params (string Name, string Value)[] fields) =>
        Post(session, "FreeReport.aspx", fields.Append(("__CALLBACKID", "Commands")).Append(("__CALLBACKPARAM", action)).ToArray()).Content.ReadAsStringAsync().Result;

    public void Dispose()
    {
        Http.Dispose();
        // Passing true kills the whole process tree, which takes down the server that bash started
        // as well as bash itself.
        host.Kill(true);
        host.WaitForExit();
        // Runs only after the process has exited, so the server no longer holds files under the
        // root.
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// As a class fixture, one `DesignerSite` and its server serve every test in this class; each test
/// makes its own session id so the tests do not share files.
/// </summary>
public class ReportDesignerTests(DesignerSite site) : IClassFixture<DesignerSite>
{
    /// <summary>
    /// A minimal layout with a single detail band; the designer test checks for its DisplayName in
    /// the page and then replaces it.
    /// </summary>
    private const string Layout = """
        <XtraReportsLayoutSerializer SerializerVersion="24.1.6.0" Ref="1" ControlType="DevExpress.XtraReports.UI.XtraReport, DevExpress.XtraReports.v24.1" Name="WebReport" DisplayName="Yeni Tasarım" Dpi="100" PageWidth="827" PageHeight="1169" PaperKind="A4" Version="24.1">
          <Bands><Item1 Ref="2" ControlType="DevExpress.XtraReports.UI.DetailBand, DevExpress.XtraReports.v24.1" Name="Detail" HeightF="100"/></Bands>
        </XtraReportsLayoutSerializer>
        """;

    /// <summary>
    /// Opens the designer on the session layout, then posts an edited layout with the save button.
    /// The draft must be written to draft.repx in the session folder.
    /// </summary>
    [Fact]
    public void Designer_opens_the_session_layout_and_saves_the_draft()
    {
        var id = site.Session("layout", 0, Layout);
        var page = site.Get(id, "Default.aspx");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // Decoded first because the page may write the non-ASCII display name as HTML entities.
        Assert.Contains("Yeni Tasarım", WebUtility.HtmlDecode(page.Content.ReadAsStringAsync().Result));
        var saved = site.Post(id, "Default.aspx", ("Designer$layout", Layout.Replace("Yeni Tasarım", "Taslak")), ("Designer$save", "Save"));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Contains("DisplayName=\"Taslak\"", File.ReadAllText(site.PathOf(id, "draft.repx")));
    }

    /// <summary>
    /// Checks the gateway in order of what it can reject: the secret, the shape of the session id,
    /// and whether the session folder exists.
    /// </summary>
    [Fact]
    public void Gateway_refuses_a_wrong_secret_or_session_and_a_missing_session_folder()
    {
        var id = site.Session("layout", 0, Layout);
        Assert.Equal(HttpStatusCode.Forbidden, site.Get(id, "Default.aspx", "wrong").StatusCode);
        // A session id that is not 32 hex digits is refused with 403, while a well-formed id with
        // no folder in the next line gets 404.
        Assert.Equal(HttpStatusCode.Forbidden, site.Get("not-a-session", "Default.aspx").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, site.Get(Guid.NewGuid().ToString("N"), "FreeReport.aspx").StatusCode);
        // The refused requests must leave no draft behind in the valid session.
        Assert.False(File.Exists(site.PathOf(id, "draft.repx")));
    }

    [Fact]
    public void Grid_report_filters_exports_and_stages_its_layout()
    {
        var id = site.Session("free-workspace", 1);
        // Action5 applies the filter for this grid report. Contains is written to free-filter.txt
        // as LIKE '%a%'.
        Assert.EndsWith("refresh", site.Command(id, "Action5", ("Criteria", "[Tutar] > 100 And Contains([Cari], 'a')")));
        Assert.Equal("[Tutar] > 100 And [Cari] LIKE '%a%'", File.ReadAllText(site.PathOf(id, "free-filter.txt")));
        var html = site.Get(id, "FreeReport.aspx").Content.ReadAsStringAsync().Result;
        // With Tutar above 100 and an "a" in Cari, only the 500 row is kept: 99.99 fails the
        // amount test and the 1200.5 name has no lowercase "a".
        Assert.Contains("Kaya AŞ", html);
        Assert.DoesNotContain("Ilgaz Gıda", html);
        var xlsx = site.Post(id, "FreeReport.aspx", ("Action0", "XLSX"));
        Assert.Equal("attachment; filename=\"rapor.xlsx\"", xlsx.Content.Headers.ContentDisposition!.ToString());
        // An xlsx file is a zip archive, so its bytes start with the zip signature's "PK".
        Assert.Equal("PK", Encoding.ASCII.GetString(xlsx.Content.ReadAsByteArrayAsync().Result, 0, 2));
        // Action7 stages the grid's view layout into free-draft.bin, with the Tutar column among
        // its fields.
        Assert.EndsWith("stage", site.Command(id, "Action7"));
        var draft = File.ReadAllText(site.PathOf(id, "free-draft.bin"));
        Assert.Contains("application=\"View\"", draft);
        Assert.Contains("<property name=\"FieldName\">Tutar</property>", draft);
    }

    /// <summary>
    /// The pivot layout puts Bolge in the row area, so Tutar is summed per region.
    /// </summary>
    [Fact]
    public void Pivot_report_sums_by_its_layout_and_exports_pdf()
    {
        const string layout = """
            <XtraSerializer version="1.0" application="PivotGrid"><property name="Fields" iskey="true" value="1">
              <property name="Item1" isnull="true" iskey="true"><property name="FieldName">Bolge</property><property name="Area">RowArea</property><property name="AreaIndex">0</property></property>
            </property></XtraSerializer>
            """;
        var id = site.Session("free-workspace", 2, layout);
        var html = site.Get(id, "FreeReport.aspx").Content.ReadAsStringAsync().Result;
        // 1200.5 plus 99.99 gives 1300.49 for Ege, rendered with a thousands separator.
        Assert.Contains("<td>Ege</td><td>1,300.49</td>", html);
        var pdf = site.Post(id, "FreeReport.aspx", ("Action2", "PDF")).Content.ReadAsByteArrayAsync().Result;
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // The staged pivot layout carries the criteria sent with the command as its
        // CriteriaString.
        Assert.EndsWith("stage", site.Command(id, "Action7", ("Criteria", "[Bolge] = 'Ege'")));
        Assert.Contains("<property name=\"CriteriaString\">[Bolge] = 'Ege'</property>", File.ReadAllText(site.PathOf(id, "free-draft.bin")));
    }

    [Fact]
    public void Dashboard_report_saves_a_sanitized_draft()
    {
        var id = site.Session("free-workspace", 3);
        Assert.Contains("Default Datasource", WebUtility.HtmlDecode(site.Get(id, "FreeReport.aspx").Content.ReadAsStringAsync().Result));
        // The posted dashboard XML carries a ConnectionString attribute on its data source.
        var saved = site.Post(id, "FreeReport.aspx", ("Dashboard$xml", "<Dashboard><Title Text=\"Satış\"/><DataSources><ObjectDataSource Name=\"Default Datasource\" ConnectionString=\"Password=x\"/></DataSources><Items/></Dashboard>"));
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        // The saved draft keeps the title and data source name but not the ConnectionString. The
        // XML is written back with a space before each self-closing "/>", so the comparison is
        // exact.
        Assert.Equal("<Dashboard><Title Text=\"Satış\" /><DataSources><ObjectDataSource Name=\"Default Datasource\" /></DataSources><Items /></Dashboard>", File.ReadAllText(site.PathOf(id, "free-draft.bin")));
    }

    [Fact]
    public void Spreadsheet_report_merges_and_stages_the_workbook()
    {
        var id = site.Session("free-workspace", 4);
        // For the spreadsheet type, Action4 runs the mail merge and answers with an xlsx workbook.
        // Action5 here stages the workbook, where the grid used Action5 to filter.
        var merged = site.Post(id, "FreeReport.aspx", ("Action4", "Rapor Oluştur (Mail Merge)"));
        Assert.Equal("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", merged.Content.Headers.ContentType!.MediaType);
        Assert.EndsWith("stage", site.Command(id, "Action5"));
        Assert.Equal("PK", Encoding.ASCII.GetString(File.ReadAllBytes(site.PathOf(id, "free-draft.bin")), 0, 2));
    }

    [Fact]
    public void Filter_only_report_writes_the_selection_the_server_reads()
    {
        // In filter-only mode, Action1 records the selection instead of filtering the displayed
        // report.
        var id = site.Session("free-workspace", 1, filterOnly: true);
        Assert.EndsWith("filter", site.Command(id, "Action1", ("Criteria", "[Bolge] = 'Ege'")));
        using var selection = JsonDocument.Parse(File.ReadAllText(site.PathOf(id, "free-filter-selection.json")));
        Assert.Equal("[Bolge] = 'Ege'", selection.RootElement.GetProperty("criteria").GetString());
        // Indices are zero-based positions in report-data.json: the two Ege rows are rows 0 and 1,
        // and the Marmara row at 2 is left out.
        Assert.Equal([0, 1], selection.RootElement.GetProperty("indices").EnumerateArray().Select(v => v.GetInt32()));
    }
}
