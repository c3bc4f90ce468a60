using System.Net;
using System.Text;
using System.Text.Json;
using Allevik.Platform.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Tests;

// Saving a dashboard design session: the draft the site's ScopedDashboardStorage writes is what the save route hands
// to DashboardCatalogStore.SaveLayout.
public class DashboardDesignSaveTests(DesignerSite site) : IClassFixture<DesignerSite>
{
    // A session opened for design shows the editor; its posted design is saved by the site as the draft (sanitized:
    // no connection string) and read back by the save path as a dashboard definition.
    [Fact]
    public async Task DesignSessionDraftIsWhatTheSaveReads()
    {
        var settings = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Erp:ReportDesignerRoot"] = site.Root, ["Erp:ReportDesignerUrl"] = site.Http.BaseAddress!.ToString() }).Build();
        var host = new WebReportDesignerHost(settings, null!, new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());
        var open = JsonSerializer.SerializeToElement(await DashboardCatalogService.Session(host, 7, 1, "001", 5, new() { ["Adi"] = "Satış Özeti", ["version"] = "v1", ["Report"] = "<Dashboard><Title Text=\"Satış Özeti\" /></Dashboard>"u8.ToArray() }, default, true));
        var session = host.Session(open.GetProperty("sessionId").GetGuid());
        await Assert.ThrowsAsync<Allevik.Platform.Application.CardRuleException>(() => DashboardCatalogService.Draft(session, default));
        var posted = site.Post(session.Id.ToString("N"), "Dashboard.aspx", ("Dashboard$xml", "<Dashboard><Title Text=\"Bölge Payları\" /><DataSources><SqlDataSource Name=\"S\" ConnectionString=\"Server=x\" /></DataSources></Dashboard>"));
        Assert.Equal(HttpStatusCode.OK, posted.StatusCode);
        Assert.Contains("<textarea", await posted.Content.ReadAsStringAsync());
        var draft = Encoding.UTF8.GetString(await DashboardCatalogService.Draft(session, default));
        Assert.Equal("<Dashboard><Title Text=\"Bölge Payları\" /><DataSources><SqlDataSource Name=\"S\" /></DataSources></Dashboard>", draft);
    }

    // The save route asks for a live design session before anything else.
    [Fact]
    public async Task SaveRouteRefusesAnUnknownSession()
    {
        var http = await ServerStartTests.SignedIn();
        var (status, body) = await ServerStartTests.Send(http, HttpMethod.Post, "/api/dashboards/5/save", $$"""{"sessionId":"{{Guid.NewGuid()}}","version":"v1"}""");
        Assert.True(status == 404 && body.Contains("Tasarım oturumu bulunamadı"), body);
    }
}
