/*
 * Drives the designer site that the DesignerSite fixture hosts. Each test opens a session, either
 * through site.Session or through AccountingVoucherService with WebReportDesignerHost, then posts
 * to or gets that session's pages. It checks the responses, the designer error log under site.Root
 * and the files written for the session. The accounting test follows the whole path: the host
 * opens a session, the proxy relays its start page, the site previews and saves a layout, and the
 * service reads the saved layout back. xUnit shares one fixture across the class's tests, so log
 * checks look only for the test's own session id.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Allevik.Platform.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Tests;

/// <summary>The designer site (004) under serve.sh: exports, accounting sessions, preview, and the scripts its pages link.</summary>
public class DesignerSiteTests(DesignerSite site) : IClassFixture<DesignerSite>
{
    /// <summary>
    /// A one-band layout whose only label binds [HesapKodu] + ' ' + [Borc]. With the row the
    /// accounting test supplies (100.01 and 250.5), the preview cell reads "100.01 250.5". Its
    /// DisplayName is what the saved-draft check later finds.
    /// </summary>
    private const string Layout = """
        <XtraReportsLayoutSerializer ControlType="DevExpress.XtraReports.UI.XtraReport" Name="Muavin" DisplayName="Muavin">
          <Bands><Item1 ControlType="DevExpress.XtraReports.UI.DetailBand" Name="Detail" HeightF="20"><Controls><Item1 ControlType="DevExpress.XtraReports.UI.XRLabel" Name="Hesap">
            <ExpressionBindings><Item1 EventName="BeforePrint" PropertyName="Text" Expression="[HesapKodu] + ' ' + [Borc]"/></ExpressionBindings></Item1></Controls></Item1></Bands>
        </XtraReportsLayoutSerializer>
        """;

    /// <summary>
    /// Gives an empty string while no error has been logged yet, so DoesNotContain checks pass
    /// before the log file exists.
    /// </summary>
    private string Log() => File.Exists(Path.Combine(site.Root, "designer-errors.log")) ? File.ReadAllText(Path.Combine(site.Root, "designer-errors.log")) : "";

    [Fact]
    public void Export_answers_the_file_alone_and_records_no_error()
    {
        var id = site.Session("free-workspace", 1);
        // Action2=PDF asks for the export. The body must begin with the PDF header and end with
        // the EOF marker plus a newline, so any page markup around the file would fail these
        // checks.
        var pdf = site.Post(id, "FreeReport.aspx", ("Action2", "PDF")).Content.ReadAsStringAsync().Result;
        Assert.StartsWith("%PDF", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
        // The session id appears in the log only when an error was recorded for it.
        Assert.DoesNotContain(id, Log());
    }

    [Fact]
    public async Task Accounting_session_opens_through_the_proxy_previews_its_rows_and_its_saved_draft_is_read_back()
    {
        // The in-memory settings point the host at the fixture's directory and HTTP address. The
        // HttpClientFactory comes from a bare service collection.
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Erp:ReportDesignerRoot"] = site.Root, ["Erp:ReportDesignerUrl"] = site.Http.BaseAddress!.ToString() }).Build();
        var host = new WebReportDesignerHost(settings, null!, new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());
        var context = new AccountingVoucherContext(new BankContext("001", 1, 7, "Ayşe", new CustomerAccess(true, [], [], [])), false, false);
        // Opens a ledger report session for one year with a single data row, then serializes the
        // result so that id and url can be read as JSON.
        var open = JsonSerializer.SerializeToElement(await AccountingVoucherService.ReportSession(host, context,
            new AccountingWorkspaceOpen(new AccountingReportFilter("ledger", new(2025, 1, 1), new(2025, 12, 31))), [], [new() { ["HesapKodu"] = "100.01", ["Borc"] = 250.5m }], default));
        var id = open.GetProperty("id").GetGuid();
        // The runtime route hands what follows its prefix on to the proxy as the site's resource.
        var prefix = $"/api/accounting/reports/runtime/{id}/";
        // The response body is a MemoryStream so that the proxied page can be read back after
        // Proxy returns.
        var http = new DefaultHttpContext { Request = { Method = "GET" }, Response = { Body = new MemoryStream() } };
        // Slicing assumes the returned url begins with the runtime prefix; the remainder is the
        // resource handed to the site.
        await host.Proxy(host.Session(id), open.GetProperty("url").GetString()![prefix.Length..], http, default, prefix);
        Assert.Equal(200, http.Response.StatusCode);
        // The page is HTML-decoded so the match does not depend on how the non-ASCII letters are
        // encoded.
        Assert.Contains("Yeni Tasarım", WebUtility.HtmlDecode(Encoding.UTF8.GetString(((MemoryStream)http.Response.Body).ToArray())));

        // The site addresses the session by the Guid in "N" form (32 hex digits, no hyphens),
        // while the host takes the Guid itself.
        var session = id.ToString("N");
        var preview = site.Post(session, "Default.aspx", ("Designer$layout", Layout), ("Designer$preview", "Preview"));
        Assert.Equal(HttpStatusCode.OK, preview.StatusCode);
        Assert.Contains("<td>100.01 250.5</td>", WebUtility.HtmlDecode(preview.Content.ReadAsStringAsync().Result));
        // The save must succeed before ReportSessionLayout can return the saved bytes checked
        // below.
        Assert.Equal(HttpStatusCode.OK, site.Post(session, "Default.aspx", ("Designer$layout", Layout), ("Designer$save", "Save")).StatusCode);
        Assert.Contains("DisplayName=\"Muavin\"", Encoding.UTF8.GetString(await AccountingVoucherService.ReportSessionLayout(host.Session(id), default)));
    }

    [Fact]
    public void Preview_failure_goes_to_the_registered_error_handler()
    {
        var id = site.Session("layout", 0, Layout);
        // The posted layout is cut off after its opening tag, so parsing it fails with an
        // XmlException.
        var preview = site.Post(id, "Default.aspx", ("Designer$layout", "<XtraReportsLayoutSerializer"), ("Designer$preview", "Preview"));
        Assert.Equal(HttpStatusCode.InternalServerError, preview.StatusCode);
        Assert.Contains("Internal Server Error", preview.Content.ReadAsStringAsync().Result);
        // Each log entry starts with the session id followed by the exception type.
        Assert.Contains(id + " System.Xml.XmlException", Log());
        // A failed preview must leave no draft file in the session's folder.
        Assert.False(File.Exists(site.PathOf(id, "draft.repx")));
    }

    [Fact]
    public async Task Workspace_scripts_are_served_by_the_server_at_the_links_the_page_writes()
    {
        var page = site.Get(site.Session("free-workspace", 1), "FreeReport.aspx").Content.ReadAsStringAsync().Result;
        // Captures every quoted, root-relative href or src value. The page must write exactly
        // five.
        var links = Regex.Matches(page, "(?:href|src)=['\"](/[^'\"]+)['\"]").Select(m => m.Groups[1].Value).ToArray();
        Assert.Equal(5, links.Length);
        // A separately started platform server must answer each link, showing that the links
        // resolve outside the designer site.
        var server = ServerStartTests.Start(false, null);
        var scripts = "";
        foreach (var link in links)
        {
            var answer = await server.GetAsync(link);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            scripts += await answer.Content.ReadAsStringAsync();
        }
        foreach (var name in new[] { "allevikFreeProgress", "allevikFreeCommit", "AllevikWorkspaceDensity" })
        {
            Assert.Contains(name, page);
            // The \b after the name keeps a longer identifier that merely starts with it from
            // matching.
            Assert.Matches($"(function|var) {name}\\b", scripts);
        }
        Assert.Contains("'/api/free-reports/runtime/save'", scripts);
    }
}
