using Xunit;

namespace Allevik.Tests;

// The dashboard catalogue group (DashboardCatalogService over DashboardCatalogStore) through the real Main.
public class DashboardCatalogRouteTests
{
    // A design that is no dashboard is refused before access; every route, a catalogue command among them, then
    // meets the group's own refusal: without the database there is no ERP user.
    [Fact]
    public async Task CatalogueRoutesAnswerFromTheirOwnService()
    {
        var http = await ServerStartTests.SignedIn();
        var (status, body) = await ServerStartTests.Send(http, HttpMethod.Post, "/api/dashboards/layout", """{"id":0,"name":"Ciro","xml":"<XtraReport/>"}""");
        Assert.True(status == 400 && body.Contains("dashboard tasarımı değil"), body);
        foreach (var (method, path, json) in new[] { (HttpMethod.Get, "/api/dashboards", null), (HttpMethod.Get, "/api/dashboards/5", null),
            (HttpMethod.Get, "/api/dashboards/options", null), (HttpMethod.Get, "/api/dashboards/links?tv=true", null), (HttpMethod.Get, "/api/dashboards/widget", null),
            (HttpMethod.Get, "/api/dashboards/widget/revision", null), (HttpMethod.Post, "/api/dashboards/layout", """{"id":0,"name":"Ciro","xml":"<Dashboard/>"}"""),
            (HttpMethod.Post, "/api/dashboards/change", """{"action":"import-tree","revision":"r","files":[{"path":"A/Ciro.xml","xml":"<Dashboard/>"}]}""") })
        {
            (status, body) = await ServerStartTests.Send(http, method, path, json);
            Assert.True(status == 403 && body.Contains("Dashboard veya seçili işlem"), path + " " + body);
        }
    }
}
