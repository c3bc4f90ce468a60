using System.Net;
using System.Net.Http.Json;
using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

// The endpoint groups as Main maps them, through the running server.
public class EndpointGroupTests
{
    [Fact]
    public async Task JoinedGroupsAnswerFromTheirOwnCode()
    {
        var client = ServerStartTests.Start(false, "test-key");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/api/allevik-ai/status")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsJsonAsync("/api/auth/login", new { accessKey = "test-key" })).StatusCode);
        // The AI routes require authorization: a signed-in caller without an ERP user is refused by the service.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.GetAsync("/api/allevik-ai/status")).StatusCode);
        // The designer proxy refuses a session it never opened.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/report-designer/{Guid.NewGuid()}/Default.aspx")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/crm/visits/options")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/production/costing")).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/electronic-dispatches/send/deliver", new { id = 0, version = "" })).StatusCode);
    }

    [Fact]
    public void MobileDiscountReachesTheTargetThroughOneSlot()
    {
        decimal[] discounts = [10m, 0m, 0m, 0m, 0m, 0m];
        // 10 x 100 less 10 % is 900 net; reaching 720 needs 20 % more in slot 2.
        Assert.Equal(20m, MobileOrderControlRules.Discount(10m, 900m, 100m, 720m, false, 20m, discounts, 2));
        Assert.Equal(20m, MobileOrderControlRules.Discount(10m, 900m, 100m, 864m, true, 20m, discounts, 2));
        Assert.Throws<ArgumentException>(() => MobileOrderControlRules.Discount(10m, 900m, 100m, 1000m, false, 20m, discounts, 2));
        Assert.Throws<ArgumentException>(() => MobileOrderControlRules.Discount(10m, 900m, 100m, 720m, false, 20m, discounts, 7));
    }
}
