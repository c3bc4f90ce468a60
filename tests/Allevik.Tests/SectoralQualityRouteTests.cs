using Xunit;

namespace Allevik.Tests;

public class SectoralQualityRouteTests
{
    // A paste with fewer than eight columns or none at all is refused before access; without a database the screen refuses.
    [Fact]
    public async Task ConstructionQuickCardsAnswerFromTheirOwnService()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Post(string json) => ServerStartTests.Send(http, HttpMethod.Post, "/api/sectoral/construction/quick-cards", json);
        var (status, body) = await Post("""{"text":"D1\tA\t3\t12","included":true}""");
        Assert.True(status == 400 && body.Contains("en az sekiz"), body);
        Assert.Equal(400, (await Post("""{"text":"\n"}""")).Item1);
        Assert.Equal(403, (await Post("""{"text":"D1\tA\t3\t12\t\tP1\tT1\t1.200,00","included":true}""")).Item1);
    }
}
