using Xunit;

namespace Allevik.Tests;

// The dispatch list's routes (DispatchEndpoints) on the running server, without a database.
public class DispatchRouteTests
{
    [Fact]
    public async Task DispatchListAnswersItsDemoPageAndRefusesBadKindsAndIds()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(string path) => ServerStartTests.Send(http, HttpMethod.Get, path);
        const string query = "?page=1&pageSize=20&sort=Tarih&descending=true&status=all&type=0&visibility=all";
        var (status, body) = await Send("/api/dispatches/purchases" + query);
        Assert.Equal(200, status);
        Assert.StartsWith("""{"items":[],"total":0,"demo":true,""", body);
        Assert.Equal((400, """{"error":"İrsaliye türü geçersiz."}"""), await Send("/api/dispatches/bogus" + query));
        Assert.Equal((400, """{"error":"İrsaliye seçin."}"""), await Send("/api/dispatches/sales/0/details"));
        // The demo page holds no dispatch, so a real id is refused as not the caller's.
        Assert.Equal(403, (await Send("/api/dispatches/sales/5/electronic-view")).Item1);
        Assert.Equal(403, (await Send("/api/dispatches/sales/5/record-info/7/html")).Item1);
    }
}
