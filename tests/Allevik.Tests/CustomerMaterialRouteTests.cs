using System.Reflection;
using System.Text.Json;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Allevik.Tests;

public class CustomerMaterialRouteTests
{
    // Every service a joined route's handler takes resolves from Main's registrations, with all it takes in turn.
    [Fact]
    public void EveryJoinedRouteResolvesTheServicesItsHandlerTakes()
    {
        ServerStartTests.Start(false, "test-key", out var services);
        var isService = services.GetRequiredService<IServiceProviderIsService>();
        using var scope = services.CreateScope();
        var failures = new List<string>();
        foreach (var endpoint in services.GetRequiredService<EndpointDataSource>().Endpoints.OfType<RouteEndpoint>())
            foreach (var type in endpoint.Metadata.OfType<MethodInfo>().SelectMany(m => m.GetParameters()).Select(p => p.ParameterType).Where(isService.IsService))
                try { scope.ServiceProvider.GetRequiredService(type); }
                catch (InvalidOperationException e) { failures.Add(endpoint.RoutePattern.RawText + ": " + e.Message); }
        Assert.Empty(failures);
    }

    // Without a database the aging analysis is in its demo: options answer, a bad mode is refused, reports are refused.
    [Fact]
    public async Task AgingAnalysisAnswersFromItsOwnService()
    {
        var http = await ServerStartTests.SignedIn();
        var (status, body) = await ServerStartTests.Send(http, HttpMethod.Get, "/api/customer-aging/options");
        Assert.True(status == 200 && JsonDocument.Parse(body).RootElement.GetProperty("demo").GetBoolean(), body);
        Assert.Equal(400, (await ServerStartTests.Send(http, HttpMethod.Post, "/api/customer-aging/report", """{"mode":"years"}""")).Item1);
        (status, body) = await ServerStartTests.Send(http, HttpMethod.Post, "/api/customer-aging/report", """{"mode":"due-days"}""");
        Assert.True(status == 409 && body.Contains("Örnek ortamda gerçek yaşlandırma analizi"), body);
        Assert.Equal(409, (await ServerStartTests.Send(http, HttpMethod.Post, "/api/customer-aging/detail", """{"customerId":1,"sort":"date","status":"all"}""")).Item1);
    }

    // The filter entries CustomerCardService and SqlDispatchReader write, and a sort on an extra column, read by the demo list.
    [Fact]
    public async Task CustomerListReadsTheCardFilterAndSortsOnAnExtraColumn()
    {
        var http = ServerStartTests.Start(true, null);
        async Task<string[]> Codes(string query) => JsonDocument.Parse(await http.GetStringAsync("/api/cariler?" + query)).RootElement
            .GetProperty("items").EnumerateArray().Select(i => i.GetProperty("code").GetString()!).ToArray();
        Assert.Equal(["320.001"], await Codes("filters=" + Uri.EscapeDataString("""[{"field":"id","operator":"eq","value":"3"}]""")));
        Assert.Equal(["320.001"], await Codes("filters=" + Uri.EscapeDataString(JsonSerializer.Serialize(new[] { new GridFilter("id", "eq", "3") }))));
        Assert.Equal(["120.003", "120.004", "320.001", "120.002", "120.001"], await Codes("sort=erpBolgeKodu&descending=true"));
    }

    // Without a database: option sets answer their demo list and refuse a change; the card's warehouse parameters and
    // variants refuse a user without ERP rights, and bad paging or a short variant combination before that.
    [Fact]
    public async Task MaterialOptionSetsWarehouseParametersAndVariantsAnswerFromTheirOwnCode()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(HttpMethod method, string path, string? json = null) => ServerStartTests.Send(http, method, path, json);
        var (status, body) = await Send(HttpMethod.Get, "/api/material-option-sets");
        Assert.True(status == 200 && body.Contains("\"demo\":true"), body);
        (status, body) = await Send(HttpMethod.Post, "/api/material-option-sets/3/copy", """{"version":"v","scope":"s"}""");
        Assert.True(status == 400 && body.Contains("Örnek ortamda"), body);
        Assert.Equal(403, (await Send(HttpMethod.Get, "/api/materials/5/warehouse-parameters")).Item1);
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/materials/5/variants/7/delete")).Item1);
        Assert.Equal(400, (await Send(HttpMethod.Get, "/api/materials/warehouse-parameters?page=0")).Item1);
        Assert.Equal(400, (await Send(HttpMethod.Post, "/api/materials/5/variants", """{"combination":[1,2,3]}""")).Item1);
    }

    // The free-production material lookup selects m.* with the classification and sorts and filters its grid keys by
    // these names; the budget and rapid-entry pickers read the same ones.
    [Fact]
    public void MaterialLookupNamesTheColumnsItsCallersRead()
    {
        var aliases = MaterialLookupPresentation.Classification("m").Split(',').Select(c => c.Split(' ')[^1]).ToArray();
        Assert.Equal(["unit", "category", "subcategory", "brand"], aliases);
        Assert.All(new[] { "Kategori", "AltKategori", "Marka" }, key => Assert.Contains(FreeProductionStore.Field(key), aliases));
    }
}
