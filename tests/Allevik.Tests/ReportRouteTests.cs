using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Allevik.Tests;

// The report output, layout and mail routes (ReportOutputEndpoints, ReportLayoutEndpoints) on the
// running server.
public class ReportRouteTests
{
    [Fact]
    public async Task ReportOutputAndLayoutRoutesAnswerThroughTheirOwnCode()
    {
        var client = await ServerStartTests.SignedIn();
        var bad = await client.PostAsJsonAsync("/api/report-output/options", new { module = 0, type = 1, from = "2024-01-01", to = "2024-01-31" });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("Rapor, belge, tasarım veya kopya sayısı geçersiz.", (await bad.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("title").GetString());
        var filter = new { module = 3, type = 1, documentId = 5, from = "2024-01-01", to = "2024-01-31" };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/report-output/pdf", new { filter, action = "bogus" })).StatusCode);
        // Without a database the server runs as the demo, where real output and mail are closed.
        var pdf = await client.PostAsJsonAsync("/api/report-output/pdf", new { filter, action = "preview" });
        Assert.Equal(HttpStatusCode.Conflict, pdf.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/report-output/mail", new { filter, recipients = "not an address" })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsJsonAsync("/api/report-output/mail", new { filter, recipients = "a@example.com" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/report-layouts?module=0&type=1")).StatusCode);
        // A valid mode goes on to the design right, which no ERP user holds here.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/report-layouts?module=3&type=1")).StatusCode);
    }
}
