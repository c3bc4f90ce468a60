using Xunit;

namespace Allevik.Tests;

// Groups joined from the first commit's unreached stores and rules, through the real Main.
public class UnreachedJoinRouteTests
{
    // The map's edition gate stays in force: the unlicensed server refuses every map route before the database.
    [Fact]
    public async Task CustomerMapNeedsTheProfessionalEdition()
    {
        var http = await ServerStartTests.SignedIn();
        foreach (var (method, path, json) in new[] { (HttpMethod.Get, "/api/customer-cards/map?search=a", null), (HttpMethod.Get, "/api/customer-cards/map/location/5?branch=2", null),
            (HttpMethod.Post, "/api/customer-cards/map/location", """{"customerId":5,"branchId":0,"latitude":41,"longitude":29,"version":"v"}"""), (HttpMethod.Get, "/api/customer-cards/map/risk/5", null) })
        {
            var (status, body) = await ServerStartTests.Send(http, method, path, json);
            Assert.True(status == 403 && body.Contains("Professional"), path + " " + body);
        }
    }
}
