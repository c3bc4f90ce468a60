using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

// The pending-order logistics console (ShipmentPlanningService) on the running server, and the
// batch it runs PendingOrderConsoleSql's builders in.
public class ShipmentPlanningRouteTests
{
    [Fact]
    public async Task PendingOrderConsoleRefusesWithoutTheDatabase()
    {
        var http = await ServerStartTests.SignedIn();
        var (status, body) = await ServerStartTests.Send(http, HttpMethod.Get, "/api/shipment-planning/pending-orders");
        Assert.Equal(409, status);
        Assert.Contains("Örnek ortamda bekleyen sipariş konsolu kullanılamıyor.", body);
    }

    // Lines names the user's departments @dep0..; the batch binds them in that order after the
    // scoped open orders it fills #filtered with.
    [Fact]
    public void ConsoleBatchBindsTheLinesDepartmentsAfterTheScopedOrders()
    {
        var schema = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["SiparisDetaylari"] = ["SiparisId", "SirketKodu", "Turu", "AnaMiktari", "GerceklesenAnaMiktar", "MalzemeId", "BolumKodu"],
            ["Cariler"] = ["Il"]
        };
        var (command, available) = ShipmentPlanningService.Command(schema, new(false, [], ["02", "01"], []), "b.BolumKodu IN(N'02',N'01')", false, "7");
        Assert.True(available);
        var text = command.CommandText;
        Assert.True(text.IndexOf("INTO #filtered", StringComparison.Ordinal) < text.IndexOf("FROM #filtered f JOIN dbo.SiparisDetaylari", StringComparison.Ordinal));
        foreach (var part in new[] { PendingOrderConsoleSql.ActiveHeaderCondition + " AND b.BolumKodu IN(N'02',N'01');", "c.[Il]) City", "d.BolumKodu IN(@dep0,@dep1)" })
            Assert.Contains(part, text);
        Assert.Equal(["7", "02", "01"], command.Parameters.Cast<Microsoft.Data.SqlClient.SqlParameter>().Select(p => p.Value));
    }
}
