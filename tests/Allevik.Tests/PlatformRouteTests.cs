using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Allevik.Tests;

public class PlatformRouteTests
{
    [Fact]
    public async Task PlatformRoutesAnswerFromTheirOwnCode()
    {
        var client = await ServerStartTests.SignedIn();
        var build = await client.GetFromJsonAsync<JsonElement>("/health/application-build");
        Assert.False(string.IsNullOrEmpty(build.GetProperty("version").GetString()));
        // No database: preferences are read as unavailable and a bad save is refused by its rules.
        var preferences = await client.GetFromJsonAsync<JsonElement>("/api/preferences");
        Assert.False(preferences.GetProperty("available").GetBoolean());
        var save = await client.PostAsJsonAsync("/api/preferences", new { values = new { screenLockMinutes = 0 }, revision = 0, scope = "1:1" });
        Assert.Equal(HttpStatusCode.BadRequest, save.StatusCode);
        Assert.Equal("demo", (await client.GetFromJsonAsync<JsonElement>("/api/database-backup-status")).GetProperty("state").GetString());
        // Without an ERP sign-in: no working date, no sessions list, no licence summary, no code to verify.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/working-date")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/licensing/sessions")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/licensing/summary")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/auth/verify-code", new { userName = "admin", code = "123456" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/api/auth/lock", null)).StatusCode);
        // Update management is for ERP admins only; the account photo needs an ERP user.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/automatic-updates")).StatusCode);
        // The history status is optional: without it the request reaches the admin check instead of failing binding.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/automatic-updates/history?from=2026-01-01&to=2026-01-31")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/account/photo")).StatusCode);
    }
}
