/*
 * Runs the real server on a Kestrel port with a test matcher policy that skips the designer
 * route's owner check, then drives a headless Chromium over the DevTools protocol against the
 * designer site's pages. One test opens a free-report grid session, a layout session and a
 * dashboard design session on the host, signs in through fetch, and checks criteria filtering, an
 * xlsx download and each page's save. The Chromium helper launches the browser with a fresh
 * profile, connects a WebSocket to its first page, and matches each command's answer by a rising
 * id. Eval and Until run scripts in that page and poll their values, and Open navigates and waits
 * for the load to complete.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Routing.Matching;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Tests;

/// <summary>
/// The designer site's pages in Debian's headless Chromium through the real server's proxy route, under its CSP
/// (script-src 'self') and its guard on POSTs under /api (X-Allevik-Client): the page's commands, exports and the
/// designer's and the dashboard designer's saves go through the shipped scripts.
/// </summary>
public class DesignerBrowserTests(DesignerSite site) : IClassFixture<DesignerSite>
{
    [Fact]
    public async Task Workspace_and_designer_posts_pass_the_servers_guard_and_policy_in_a_browser()
    {
        // Port 0 lets the OS pick a free port. WithoutOwnerCheck is added as a MatcherPolicy so
        // that proxy requests skip the database lookup.
        await using var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseEnvironment("Production")
            .UseSetting("Erp:ReportDesignerRoot", site.Root).UseSetting("Erp:ReportDesignerUrl", site.Http.BaseAddress!.ToString())
            .UseUrls("http://127.0.0.1:0").ConfigureServices(s => s.AddSingleton<MatcherPolicy, WithoutOwnerCheck>()));
        // Kestrel gives a real socket that the external browser can reach; the in-memory test
        // server could not serve it.
        factory.UseKestrel();
        // Main reads the access key once at start; the tests start their hosts one at a time.
        lock (typeof(ServerStartTests)) { Environment.SetEnvironmentVariable("ALLEVIK_PLATFORM_ACCESS_KEY", "test-key"); factory.StartServer(); }
        // This is the address the server actually bound, which replaces port 0.
        var server = factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        var host = factory.Services.GetRequiredService<WebReportDesignerHost>();
        // There are two rows, 1200.5 and 99.99, so a filter of more than 100 keeps one of them.
        var data = new ReportDataSnapshot("NewDataSet", "Table1", "XtraReportBosSerbestRapor", [new ReportDataTable("Table1", [new("Cari", "string"), new("Tutar", "decimal")],
            [new() { ["Cari"] = "Özgür Ltd", ["Tutar"] = 1200.5m }, new() { ["Cari"] = "Ilgaz Gıda", ["Tutar"] = 99.99m }])]);
        // As FreeReportService.OpenRuntime opens a list report for editing, and a layout design.
        var grid = await host.Create(7, 1, "001", "free-workspace", "1", [], new() { ["freeReport"] = true, ["type"] = 1, ["name"] = "Satış", ["editable"] = true, ["access"] = "x" }, default, 5, data, null, "free-report:1");
        var layout = await host.Create(7, 1, "001", "layout", "1", "<XtraReportsLayoutSerializer DisplayName=\"Satış\"><Bands/></XtraReportsLayoutSerializer>"u8.ToArray(), null, default, 5, data, null, "free-report:0");

        using var browser = new Chromium();
        // The sign-in fetch below needs the page to be on the server's origin.
        browser.Open(server + "/api/auth/status");
        // The fetch carries the X-Allevik-Client header that the guard asks for on POSTs under
        // /api, and success is status 204.
        Assert.Equal("204", browser.Eval("fetch('/api/auth/login',{method:'POST',headers:{'X-Allevik-Client':'local-web','Content-Type':'application/json'},body:JSON.stringify({accessKey:'test-key'})}).then(a=>''+a.status)"));
        browser.Open($"{server}/api/report-designer/{grid.Id}/FreeReport.aspx");
        // The criteria's callback filters the rows; the export downloads the file; the staged save reaches the server's
        // save route past the guard (it refuses: no ERP user here), not the guard's "İstek doğrulanamadı".
        browser.Eval("document.getElementById('Criteria_text').value='[Tutar] > 100';document.getElementById('Action5').click()");
        // The filter keeps only the 1200.5 row.
        browser.Until("document.querySelectorAll('.dxgvTable tbody tr').length === 1");
        // Downloads go into the site root, where the next step looks for the file.
        browser.Send("Page.setDownloadBehavior", new { behavior = "allow", downloadPath = site.Root });
        browser.Eval("document.getElementById('Action0').click()");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(site.Root, "rapor.xlsx")), 20000));
        // The file starts with PK, the ZIP signature that an xlsx file carries.
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(site.Root, "rapor.xlsx")), 0, 2));
        browser.Eval("document.getElementById('Action7').click()");
        Assert.Equal("Bu işlem için yetkiniz bulunmuyor.", browser.Until("document.getElementById('status').textContent"));
        // The staged save writes the grid layout into the session's directory before the server
        // refuses it.
        Assert.Contains("<property name=\"FieldName\">Tutar</property>", File.ReadAllText(Path.Combine(grid.Directory, "free-draft.bin")));

        browser.Open($"{server}/api/report-designer/{layout.Id}/Default.aspx");
        // The designer page's textarea holds the layout XML, and it is edited there before Save is
        // clicked.
        browser.Eval("document.querySelector('textarea').value=document.querySelector('textarea').value.replace('Satış','Taslak');document.querySelector('input[value=Save]').click()");
        Assert.Equal("Saved.", browser.Until("document.querySelector('[role=status]')?.textContent"));
        // The layout save lands in the session's draft.repx.
        Assert.Contains("DisplayName=\"Taslak\"", File.ReadAllText(Path.Combine(layout.Directory, "draft.repx")));

        // A dashboard opened for design (as /api/dashboards/{id}/open?design=true): its save writes the draft the save route reads.
        var dashboard = host.Session(JsonSerializer.SerializeToElement(await DashboardCatalogService.Session(host, 7, 1, "001", 5, new() { ["Adi"] = "Ciro", ["version"] = "v1", ["Report"] = "<Dashboard><Title Text=\"Ciro\" /></Dashboard>"u8.ToArray() }, default, true)).GetProperty("sessionId").GetGuid());
        browser.Open($"{server}/api/report-designer/{dashboard.Id}/Dashboard.aspx");
        browser.Eval("document.querySelector('textarea').value=document.querySelector('textarea').value.replace('Ciro','Taslak');document.getElementById('Save').click()");
        // The draft appears on disk after the page's own save script has posted.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dashboard.Directory, "dashboard-draft.xml")), 20000));
        // Draft reads back exactly the edited title.
        Assert.Equal("<Dashboard><Title Text=\"Taslak\" /></Dashboard>", System.Text.Encoding.UTF8.GetString(await DashboardCatalogService.Draft(dashboard, default)));
    }

    /// <summary>The route's owner check asks the ERP database, which can't be had here: this endpoint hands the session
    /// on to the proxy as the route does after that check.</summary>
    private sealed class WithoutOwnerCheck : MatcherPolicy, IEndpointSelectorPolicy
    {
        /// <summary>
        /// Order 0 places this policy among the others by that value.
        /// </summary>
        public override int Order => 0;
        /// <summary>
        /// This matches the proxy endpoint by its raw route text, so the check breaks if that
        /// pattern changes.
        /// </summary>
        private static bool Proxy(Endpoint e) => e is RouteEndpoint r && r.RoutePattern.RawText == "/api/report-designer/{id:guid}/{**resource}";
        public bool AppliesToEndpoints(IReadOnlyList<Endpoint> endpoints) => endpoints.Any(Proxy);
        /// <summary>
        /// Each valid proxy candidate gets an endpoint that forwards straight to the host, and it
        /// keeps the matched route values.
        /// </summary>
        public Task ApplyAsync(HttpContext context, CandidateSet candidates)
        {
            for (var i = 0; i < candidates.Count; i++)
                if (candidates.IsValidCandidate(i) && Proxy(candidates[i].Endpoint))
                {
                    var values = candidates[i].Values!;
                    // The values are captured per candidate, so Forward reads the id and resource
                    // of that match.
                    candidates.ReplaceEndpoint(i, new Endpoint(c => Forward(c, values), null, "proxy"), values);
                }
            return Task.CompletedTask;
        }

        private static Task Forward(HttpContext context, RouteValueDictionary values)
        {
            var host = context.RequestServices.GetRequiredService<WebReportDesignerHost>();
            // The session is looked up by the route's guid, and the request's abort token is
            // passed on to the proxy.
            return host.Proxy(host.Session(Guid.Parse((string)values["id"]!)), (string?)values["resource"], context, context.RequestAborted);
        }
    }

    /// <summary>Debian's headless Chromium (a fresh profile) with one page, driven over the DevTools protocol.</summary>
    private sealed class Chromium : IDisposable
    {
        /// <summary>
        /// This is the Chromium process, which is killed with its child processes on Dispose.
        /// </summary>
        private readonly Process process;
        private readonly ClientWebSocket socket = new();
        /// <summary>
        /// Each instance gets its own temporary profile directory, deleted on Dispose.
        /// </summary>
        private readonly string profile = Directory.CreateTempSubdirectory("allevik-browser").FullName;
        /// <summary>
        /// The counter numbers each command, so its answer can be told apart from events.
        /// </summary>
        private int calls;

        public Chromium()
        {
            // Binding port 0 and stopping the listener yields a port number to hand to Chromium
            // for remote debugging.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            process = Process.Start("chromium", $"--headless --no-sandbox --disable-gpu --disable-background-networking --no-first-run --disable-component-update --disable-sync --user-data-dir={profile} --remote-debugging-port={port} about:blank");
            using var http = new HttpClient();
            // The loop retries every 200 ms until the socket is open. Failures are swallowed for
            // 30 seconds, after which the next failure is thrown.
            for (var wait = Stopwatch.StartNew(); socket.State != WebSocketState.Open; Thread.Sleep(200))
                try
                {
                    // The DevTools target list is read, and the first target of type page is
                    // taken.
                    var page = JsonDocument.Parse(http.GetStringAsync($"http://127.0.0.1:{port}/json/list").Result).RootElement.EnumerateArray().First(t => t.GetProperty("type").GetString() == "page");
                    socket.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), default).Wait();
                }
                catch (Exception) when (wait.Elapsed < TimeSpan.FromSeconds(30)) { }
        }

        public JsonElement Send(string method, object parameters)
        {
            var call = ++calls;
            socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { id = call, method, @params = parameters }), WebSocketMessageType.Text, true, default).Wait();
            // One 1 MiB buffer is reused, and messages are read until one answers this call.
            for (var buffer = new byte[1 << 20]; ;)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult part;
                // A message can come in several frames, which are gathered until EndOfMessage.
                do { part = socket.ReceiveAsync(buffer, default).Result; message.Write(buffer, 0, part.Count); } while (!part.EndOfMessage);
                var answer = JsonDocument.Parse(message.ToArray()).RootElement;
                // Events and answers with other ids are skipped.
                if (answer.TryGetProperty("id", out var of) && of.GetInt32() == call) return answer;
            }
        }

        /// <summary>The script's value (a promise awaited) as text.</summary>
        public string Eval(string script) => Send("Runtime.evaluate", new { expression = script, awaitPromise = true, returnByValue = true })
            .GetProperty("result").GetProperty("result").TryGetProperty("value", out var value) ? value.ToString() : "";

        /// <summary>Waits up to 20 s for the script to give a value other than empty or false.</summary>
        public string Until(string script)
        {
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(20); Thread.Sleep(100))
                if (Eval(script) is not ("" or "False") and var value) return value;
            // The message names the script that never gave a value.
            throw new TimeoutException(script);
        }

        public void Open(string url)
        {
            Send("Page.navigate", new { url });
            // The wait ends only when the location equals the given URL exactly and the document
            // has finished loading.
            Until($"location.href === '{url}' && document.readyState === 'complete'");
        }

        /// <summary>
        /// The socket is closed first, then the process tree is killed and awaited before its
        /// profile directory is deleted.
        /// </summary>
        public void Dispose() { socket.Dispose(); process.Kill(true); process.WaitForExit(); Directory.Delete(profile, true); }
    }
}
