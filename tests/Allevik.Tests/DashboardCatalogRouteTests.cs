using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Allevik.Platform.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Tests;

// The dashboard catalogue group (DashboardCatalogService over DashboardCatalogStore) through the real Main, and its
// dashboard sessions in the designer site's Dashboard.aspx.
public class DashboardCatalogRouteTests(DesignerSite site) : IClassFixture<DesignerSite>
{
    // A design that is no dashboard is refused before access; every route, a catalogue command among them, then
    // meets the group's own refusal: without the database there is no ERP user. A dashboard session of user 7 in
    // company 001 is not this caller's scope: the designer route's RuntimeScope refuses it before the site.
    [Fact]
    public async Task CatalogueRoutesAnswerFromTheirOwnService()
    {
        var http = ServerStartTests.Start(false, "test-key", out var services);
        Assert.Equal(HttpStatusCode.NoContent, (await http.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-key" })).StatusCode);
        var (status, body) = await ServerStartTests.Send(http, HttpMethod.Post, "/api/dashboards/layout", """{"id":0,"name":"Ciro","xml":"<XtraReport/>"}""");
        Assert.True(status == 400 && body.Contains("dashboard tasarımı değil"), body);
        foreach (var (method, path, json) in new[] { (HttpMethod.Get, "/api/dashboards", null), (HttpMethod.Get, "/api/dashboards/5", null),
            (HttpMethod.Get, "/api/dashboards/options", null), (HttpMethod.Get, "/api/dashboards/links?tv=true", null), (HttpMethod.Get, "/api/dashboards/widget", null),
            (HttpMethod.Get, "/api/dashboards/widget/revision", null), (HttpMethod.Post, "/api/dashboards/5/open", null), (HttpMethod.Post, "/api/dashboards/layout", """{"id":0,"name":"Ciro","xml":"<Dashboard/>"}"""),
            (HttpMethod.Post, "/api/dashboards/change", """{"action":"import-tree","revision":"r","files":[{"path":"A/Ciro.xml","xml":"<Dashboard/>"}]}""") })
        {
            (status, body) = await ServerStartTests.Send(http, method, path, json);
            Assert.True(status == 403 && body.Contains("Dashboard veya seçili işlem"), path + " " + body);
        }
        var host = services.GetRequiredService<WebReportDesignerHost>();
        var open = JsonSerializer.SerializeToElement(await DashboardCatalogService.Session(host, 7, 1, "001", 5, new() { ["Adi"] = "Ciro", ["version"] = "v1", ["Report"] = "<Dashboard />"u8.ToArray() }, default));
        (status, body) = await ServerStartTests.Send(http, HttpMethod.Get, open.GetProperty("url").GetString()!);
        host.Close(open.GetProperty("sessionId").GetGuid());
        Assert.True(status == 403 && body.Contains("Dizayn Yönetimi işlem yetkiniz"), body);
    }

    // An opened dashboard's session is one RuntimeScope serves ("dashboard-{id}") and the site shows its design through
    // ScopedDashboardStorage, read-only (no editor), with its data cache scoped to the session; it opens without the
    // dashboard-connection.bin the opener writes only on Windows.
    [Fact]
    public async Task OpenedDashboardShowsInTheSitePage()
    {
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Erp:ReportDesignerRoot"] = site.Root, ["Erp:ReportDesignerUrl"] = site.Http.BaseAddress!.ToString() }).Build();
        var host = new WebReportDesignerHost(settings, null!, new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());
        var xml = "<Dashboard><Title Text=\"Satış Özeti\" /><DataSources><SqlDataSource Name=\"Satışlar\" /></DataSources><Items><Pie ComponentName=\"pie1\" Name=\"Bölgeler\" /></Items></Dashboard>";
        var open = JsonSerializer.SerializeToElement(await DashboardCatalogService.Session(host, 7, 1, "001", 5, new() { ["Adi"] = "Satış Özeti", ["version"] = "v1", ["Report"] = Encoding.UTF8.GetBytes(xml) }, default));
        var session = host.Session(open.GetProperty("sessionId").GetGuid());
        Assert.Equal(("dashboard-5", "v1"), (session.Kind, session.Version));
        var prefix = $"/api/report-designer/{session.Id}/";
        var http = new DefaultHttpContext { Request = { Method = "GET" }, Response = { Body = new MemoryStream() } };
        await host.Proxy(session, open.GetProperty("url").GetString()![prefix.Length..], http, default);
        var page = WebUtility.HtmlDecode(Encoding.UTF8.GetString(((MemoryStream)http.Response.Body).ToArray()));
        Assert.Equal(200, http.Response.StatusCode);
        Assert.Contains("<h2>Satış Özeti</h2>", page);
        Assert.Contains("Pie: Bölgeler", page);
        Assert.DoesNotContain("<textarea", page);
    }
}
