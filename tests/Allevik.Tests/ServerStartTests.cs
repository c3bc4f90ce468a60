using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Tests;

// Starts the real server (Main) on its test host, without a Database section, as the README's
// start command does.
public class ServerStartTests
{
    internal static HttpClient Start(bool demo, string? key) => Start(demo, key, out _);

    internal static HttpClient Start(bool demo, string? key, out IServiceProvider services)
    {
        WebApplicationFactory<Program> factory;
        // Main reads the access key once at start; the tests start their hosts one at a time.
        lock (typeof(ServerStartTests))
        {
            Environment.SetEnvironmentVariable("ALLEVIK_PLATFORM_ACCESS_KEY", key);
            factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            {
                b.UseEnvironment("Production");
                b.UseSetting("DemoMode", demo ? "true" : "false");
            });
            services = factory.Services;
        }
        var client = factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        client.DefaultRequestHeaders.Add("X-Allevik-Client", "local-web");
        return client;
    }

    // The real server signed in with the access key, without an ERP user or a database.
    internal static async Task<HttpClient> SignedIn()
    {
        var client = Start(false, "test-key");
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-key" })).StatusCode);
        return client;
    }

    // One request; the status code and the body.
    internal static async Task<(int, string)> Send(HttpClient http, HttpMethod method, string path, string? json = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = json is null ? null : new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
        using var response = await http.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task StartsReadyAndSignsInWithTheAccessKeyOnly()
    {
        var client = Start(false, "test-key");
        var status = await client.GetFromJsonAsync<JsonElement>("/api/auth/status");
        Assert.Equal("ready", status.GetProperty("health").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/cariler")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "wrong" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-key" })).StatusCode);
        var session = await client.GetFromJsonAsync<JsonElement>("/api/auth/session");
        Assert.True(session.GetProperty("authenticated").GetBoolean());
        // The ERP sign-in reaches the database layer, which has no connection here.
        var erp = await client.PostAsJsonAsync("/api/auth/erp-login", new { userName = "admin", password = "x", companyId = 0, language = "tr" });
        Assert.Equal(HttpStatusCode.ServiceUnavailable, erp.StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Start(false, null).PostAsJsonAsync("/api/auth/login", new { accessKey = "test-key" })).StatusCode);
    }

    [Fact]
    public async Task DemoModeListsTheDemoCustomerCardsFiltered()
    {
        var client = Start(true, null);
        var page = await client.GetFromJsonAsync<JsonElement>("/api/cariler?status=passive");
        Assert.Equal(["120.003"], page.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("code").GetString()));
        page = await client.GetFromJsonAsync<JsonElement>("/api/cariler?search=ege");
        Assert.Equal(1, page.GetProperty("total").GetInt32());
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/cariler?status=bogus")).StatusCode);
    }

    // The gateway approval gets its typed client (5 s), not the default one.
    [Fact]
    public void GatewayApprovalGetsItsConfiguredClient()
    {
        Start(true, null, out var services);
        using var scope = services.CreateScope();
        var approval = scope.ServiceProvider.GetRequiredService<Allevik.Platform.Server.WebValsaFenGatewayApproval>();
        var http = (HttpClient)typeof(Allevik.Platform.Server.WebValsaFenGatewayApproval).GetField("http", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(approval)!;
        Assert.Equal(TimeSpan.FromSeconds(5), http.Timeout);
    }
}
