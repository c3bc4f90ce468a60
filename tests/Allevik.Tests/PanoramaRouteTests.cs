using System.Xml.Linq;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

// The Panorama integration group through the real Main, without an ERP user or a database, and its transfer's order of steps.
public class PanoramaRouteTests
{
    // Parameters and the list reach the integration access, which refuses without the database; a mode
    // that is no outgoing transfer is refused before it.
    [Fact]
    public async Task PanoramaRoutesAnswerFromTheirOwnService()
    {
        var http = await ServerStartTests.SignedIn();
        foreach (var path in new[] { "parameters", "list?source=1&mode=11&start=2026-03-01&end=2026-03-31" })
        {
            var (status, body) = await ServerStartTests.Send(http, HttpMethod.Get, "/api/integrations/panorama/" + path);
            Assert.True(status == 400 && body.Contains("ERP bağlantısı"), path + " " + body);
        }
        var (refused, text) = await ServerStartTests.Send(http, HttpMethod.Post, "/api/integrations/panorama/transfer?source=1&id=5&mode=7&start=2026-03-01&end=2026-03-31");
        Assert.True(refused == 400 && text.Contains("aktarım modu"), text);
    }

    // A failed send (nothing listens at the source's address) is logged after START and leaves the record
    // unmarked; a refusal is logged REJECTED; an attempt with only its START is not sent again. The lock is
    // always released.
    [Fact]
    public async Task FailedSendLeavesTheRecordUnmarkedAndItsAuditWritten()
    {
        async Task<List<string>> Run(bool unresolved, Func<Task> send)
        {
            var steps = new List<string>();
            await Assert.ThrowsAnyAsync<Exception>(() => IntegrationService.PanoramaSteps(async () => steps.Add("lock"), async () => unresolved,
                async s => steps.Add(s), send, async () => steps.Add("mark"), async () => steps.Add("unlock")));
            return steps;
        }
        var source = new PanoramaRow { ["ServisAdresi"] = "http://127.0.0.1:9/" };
        Assert.Equal(["lock", "START", "RETRY", "unlock"], await Run(false, async () =>
        {
            using PanoramaSoapSession session = new();
            await session.Post(source, "SaveEntitySetWithLogin", new XDocument(new XElement("x")), default);
        }));
        Assert.Equal(["lock", "START", "REJECTED", "unlock"], await Run(false, () => throw new CardRuleException("reddedildi", 502)));
        Assert.Equal(["lock", "unlock"], await Run(true, () => Task.CompletedTask));
    }

    // A 200 reply whose save result is not a success (a local listener answers it) ends the send with the
    // reply's text: REJECTED, no mark, the lock released.
    [Fact]
    public async Task RefusedSaveReplyIsLoggedRejectedAndLeftUnmarked()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0); probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var listener = new System.Net.HttpListener(); listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
        var answer = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var reply = System.Text.Encoding.UTF8.GetBytes("""<soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"><soap:Body><SaveEntitySetWithLoginResponse xmlns="http://tempuri.org/"><SaveEntitySetWithLoginResult><IsSuccess>false</IsSuccess><ResultString>Müşteri kodu bulunamadı.</ResultString></SaveEntitySetWithLoginResult></SaveEntitySetWithLoginResponse></soap:Body></soap:Envelope>""");
            context.Response.ContentType = "text/xml"; await context.Response.OutputStream.WriteAsync(reply); context.Response.Close();
        });
        var source = new PanoramaRow { ["ServisAdresi"] = $"http://127.0.0.1:{port}/" };
        var steps = new List<string>();
        var refused = await Assert.ThrowsAsync<CardRuleException>(() => IntegrationService.PanoramaSteps(async () => steps.Add("lock"), async () => false, async s => steps.Add(s), async () =>
        {
            using PanoramaSoapSession session = new();
            PanoramaSmartConnect.Parse(await session.Post(source, "SaveEntitySetWithLogin", new XDocument(new XElement("x")), default), reply: "SaveEntitySetWithLoginResult");
        }, async () => steps.Add("mark"), async () => steps.Add("unlock")));
        await answer;
        Assert.Equal("Müşteri kodu bulunamadı.", refused.Message);
        Assert.Equal(["lock", "START", "REJECTED", "unlock"], steps);
    }
}
