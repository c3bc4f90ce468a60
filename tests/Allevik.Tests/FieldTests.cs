/*
 * Checks rule classes behind the AI assistant, customer scoping, material and farm costs,
 * collections, cash and mobile field sales, plus one test through the running, signed-in server.
 * Most tests call functions directly with small hand-built inputs and compare exact values. The
 * comments trace the expected numbers from those inputs. Scope tests pass a CustomerAccess and
 * inspect the SQL text that comes back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class FieldTests
{
    [Fact]
    public void AssistantTransportCallsResolveToTheirLogicalTools()
    {
        // The operation field picks the logical tool, and the nested object of that name supplies
        // its arguments, so search comes from stock.search.
        var (tool, args) = AllevikAiTools.ResolveCall("customer_balances", JsonNode.Parse("""{"operation":"material_stocks","stock":{"search":"Tamek"},"customer":null}""")!.AsObject());
        Assert.Equal(("material_stocks", "Tamek"), (tool, args["search"]!.GetValue<string>()));
        Assert.Equal("open_screen", AllevikAiTools.ResolveCall("open_screen", new JsonObject { ["code"] = "4-2-5" }).Item1);
        // An operation that names no logical tool is refused.
        Assert.Throws<ArgumentException>(() => AllevikAiTools.ResolveCall("customer_balances", new JsonObject { ["operation"] = "sql" }));
        // The transport holds exactly the three core tools the legacy center accepts.
        Assert.Equal(["find_screens", "customer_balances", "open_screen"], AllevikAiTools.TransportDefinitionsFor("stok", "Dinamik").Select(t => t!["name"]!.GetValue<string>()));
    }

    [Fact]
    public void AssistantIntentsAreReadFromNormalizedText()
    {
        // Upper-case words still match. The how-to question below names movements but must not
        // count as a request to open them.
        Assert.True(AllevikAiNavigation.PreparedTableRequested("Bunu RAPOR olarak göster"));
        Assert.True(AllevikAiNavigation.HighestDebtorRequested("En yüksek borçlu cari kim?"));
        Assert.True(AllevikAiNavigation.MovementRequested("Carinin hareketlerini aç"));
        Assert.False(AllevikAiNavigation.MovementRequested("Cari hareketleri nasıl açılır?"));
        // A day.month.year start before "'ten bugüne" starts the period on that day, not on 1 January.
        Assert.Equal(new AllevikAiReportPeriod(new DateOnly(2024, 3, 15), new DateOnly(2024, 6, 1)), AllevikAiReportPeriod.Parse("Cari hareket raporla 15.03.2024'ten bugüne kadar", new DateOnly(2024, 6, 1), 2024));
    }

    [Fact]
    public void PreviousBalancesBecomeAPositionalTableAndBadTablesAreRefused()
    {
        var data = JsonNode.Parse("""{"status":"ok","total":2,"rows":[{"code":"C1","name":"A","balanceValue":5.5,"currency":"TRY","extra":1}],"source":"Cariler"}""")!;
        // Prepare keeps the known columns in a fixed order, drops unknown fields such as extra,
        // and fills the absent currency fields with null.
        var table = AllevikAiResultTable.Prepare("customer_balances", data, "7:3")!;
        Assert.Equal("""{"code":"C1","name":"A","balanceValue":5.5,"currency":"TRY","currencyBalanceValue":null,"currencyCode":null}""", table["rows"]![0]!.ToJsonString());
        Assert.Equal(("7:3", "Cariler"), (table["scope"]!.GetValue<string>(), table["source"]!.GetValue<string>()));
        // A result whose status is error yields no table.
        Assert.Null(AllevikAiResultTable.Prepare("customer_balances", JsonNode.Parse("""{"status":"error","rows":[]}""")!, null));
        // This model, whose single row holds two values for one declared column, must be refused.
        Assert.Throws<ArgumentException>(() => AllevikAiPreparedData.FromModel(JsonNode.Parse("""{"id":"x","title":"T","columns":[{"field":"a","title":"A"}],"rows":[[1,2]]}""")!.AsObject(), null));
    }

    [Fact]
    public void TradeReportFilterAndGroupingFollowTheDynamicReport()
    {
        var args = JsonNode.Parse("""{"mode":"sales","from":"2026-01-01","to":"2026-03-31","groupBy":"CariAdi"}""")!.AsObject();
        // The filter keeps the requested end date as given.
        var filter = AllevikAiTradeReport.Filter(args, "7:3");
        Assert.Equal(new DateTime(2026, 3, 31), filter.To);
        // With this later end date, Filter must throw.
        args["to"] = "2027-06-01";
        Assert.Throws<ArgumentException>(() => AllevikAiTradeReport.Filter(args, "7:3"));
        var rows = JsonNode.Parse("""{"rows":[{"CariAdi":"A","Net":10,"Brut":12,"KdvTutar":2,"GenelTutar":12},{"CariAdi":"A","Net":5,"Brut":6,"KdvTutar":1,"GenelTutar":6},{"CariAdi":"B","Net":30,"Brut":36,"KdvTutar":6,"GenelTutar":36}]}""")!;
        var result = JsonSerializer.SerializeToNode(AllevikAiTradeReport.Prepare(rows, false, "CariAdi", filter, "7:3"))!;
        var data = result["dataSet"]!;
        // Grouping by CariAdi sums A's rows to Net 10 + 5 = 15. B, at 30, comes first and A
        // second. Net is read back as the string "15".
        Assert.Equal(("B", "A", "15"), (data["rows"]![0]!["group"]!.GetValue<string>(), data["rows"]![1]!["group"]!.GetValue<string>(), data["rows"]![1]!["Net"]!.GetValue<string>()));
        // The answer text opens with the report title followed by the period start.
        Assert.StartsWith("Dinamik Satış Raporu: 2026-01-01", AllevikAiTradeReport.Answer(result));
    }

    [Fact]
    public void SlaughterAnimalsOfOtherCustomersStayOutOfScope()
    {
        using var q = new SqlCommand();
        // Full access adds no restriction. Limited access admits animals without a customer or
        // with a customer that passes an EXISTS check on the authority code.
        Assert.Equal("1=1", SlaughterScope.CustomerPredicate(q, new CustomerAccess(true, [], [], [])));
        var limited = SlaughterScope.CustomerPredicate(q, new CustomerAccess(false, ["A"], ["01"], []));
        Assert.StartsWith("(ISNULL(h.CariId,0)=0 OR EXISTS(", limited);
        Assert.Contains("c.YetkiKodu", limited);
    }

    [Fact]
    public void FarmFeedUnitChangeKeepsTheBasePriceAndTotalsRound()
    {
        // A price of 12 moving from factor 6 to factor 12 scales by 12/6 to 24. A zero old factor
        // leaves the price of 5 unchanged.
        Assert.Equal(24m, MaterialVoucherRules.UnitPriceAfterChange(12m, 6m, 12m));
        Assert.Equal(5m, MaterialVoucherRules.UnitPriceAfterChange(5m, 0m, 3m));
        // 10 + 0.125 = 10.125 rounds to 10.13 at two digits, so midpoints round away from zero
        // rather than to even.
        Assert.Equal(10.13m, MaterialVoucherRules.HeaderTotal([10m, 0.125m], 2));
    }

    [Fact]
    public void FarmFeedCostSkipsOnlyTheStockAboveTenAcrossSmallNewPurchases()
    {
        // The day serves as both the movement id and the day of the month. Only quantity and net
        // carry values, and the rest stay null.
        MaterialCostMovement Purchase(int day, decimal quantity, decimal net) => new(day, new DateTime(2026, 3, day), 1, 1, quantity, net, null, null, null, null, null, null, null, null, "A");
        // Stock 40: the newest 5 + 5 and 20 of the 30 cover the 30 above ten; the last 10 cost 3 each.
        Assert.Equal(3m, FarmRules.FeedCost([Purchase(3, 5, 5), Purchase(2, 5, 10), Purchase(1, 30, 90)]));
    }

    // The groups as Main joins them, through the running server signed in with the access key,
    // without a Database section.
    [Fact]
    public async Task MerchAndSlaughterGroupsAnswerThroughTheirOwnCode()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(HttpMethod method, string path, string? json = null) => ServerStartTests.Send(http, method, path, json);
        // Without a Database section the merch plans answer in demo scope. An unknown merch route
        // gives 400 and a plan post gives 403.
        Assert.Contains("\"scope\":\"demo\"", (await Send(HttpMethod.Get, "/api/merch/plans")).Item2);
        Assert.Equal(400, (await Send(HttpMethod.Get, "/api/merch/bogus")).Item1);
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/merch/plans", "{}")).Item1);
        // The slaughter animal list answers 409 here, while report 1's options still load. An
        // unknown report number gives 400.
        Assert.Equal(409, (await Send(HttpMethod.Get, "/api/sectoral/slaughter/animals")).Item1);
        Assert.Contains("Besici Ve Kasap Raporu", (await Send(HttpMethod.Get, "/api/sectoral/slaughter/reports/1/options")).Item2);
        Assert.Equal(400, (await Send(HttpMethod.Get, "/api/sectoral/slaughter/reports/99/options")).Item1);
    }

    [Fact]
    public void CollectionDueAveragesOpenDebtAndCashAmountsTurnToLira()
    {
        var today = new DateTime(2026, 1, 1);
        // due is the number of days from today to the movement's due date.
        CustomerFinancialMovement M(int id, int due, decimal debit, decimal credit) => new(id, today, today.AddDays(due), debit, credit);
        // 100 due in 10 days is closed by the 100 credit; 100 at 20 and 300 at 40 stay open: 35 days.
        Assert.Equal(today.AddDays(35), CustomerFinancialRules.AverageDue([M(1, 10, 100, 0), M(2, 20, 100, 0), M(3, 40, 300, 0), M(4, 0, 0, 100)], today));
        // A credit of 150 closes the only debt of 100, so nothing stays open and no due date is
        // returned.
        Assert.Null(CustomerFinancialRules.AverageDue([M(1, 10, 100, 0), M(2, 0, 0, 150)], today));
        // 50 with 3 in the fourth argument gives 150. Setting the last flag, or putting 0 in that
        // fourth position, leaves 50.
        Assert.Equal(150m, CashRules.TryAmount(0, 0, 50, 3, 2, 1, false));
        Assert.Equal(50m, CashRules.TryAmount(0, 0, 50, 3, 2, 1, true));
        Assert.Equal(50m, CashRules.TryAmount(0, 0, 50, 0, 2, 1, false));
        var (volume, weight) = MobileFieldSales.Measure(new(10, "cm", 0, 10, 20, 30, 12, 0, 6));
        Assert.Equal((60m, 5m), (volume, weight));
        Assert.Throws<ArgumentException>(() => MobileFieldSales.ValidateRoute(new("s", "", "P1", 8, [true, false, false, false], [new("C1", "")], []), false));
    }

    [Fact]
    public async Task MobileReportsStayInScopeAndProfitabilityCostsTheStockOnHand()
    {
        var limited = new CustomerAccess(false, ["A"], ["D1"], [3]);
        // Each reference to Cariler or Malzemeler, with or without brackets, becomes a subquery
        // scoped by company, authority code and excluded ids, and the alias is kept. The quoted
        // literal Cariler2 is left as it was.
        var sql = await new MobileReportQueryScope(null!, null!, "01", limited, 30, null).Rewrite("SELECT c.Kodu FROM dbo.Cariler c JOIN [dbo].[Malzemeler] m ON 1=1 WHERE c.Adi<>'Cariler2'", default);
        Assert.Contains("FROM (SELECT * FROM dbo.Cariler WHERE SirketKodu=@__mobileCompany AND (ISNULL(YetkiKodu,N'')=N'' OR YetkiKodu IN(N'A'))", sql);
        Assert.Contains("NOT IN(3)) c JOIN (SELECT * FROM dbo.Malzemeler", sql);
        Assert.EndsWith("'Cariler2'", sql);
        // Full access returns the SQL unchanged.
        Assert.Equal("SELECT 1 FROM Cariler", await new MobileReportQueryScope(null!, null!, "01", new(true, [], [], []), 30, null).Rewrite("SELECT 1 FROM Cariler", default));
        ProfitabilityRow Receipt(long id, int day, decimal quantity, decimal net) =>
            new(id, 7, "M7", "", "A1", "", new DateTime(2026, 1, day), quantity, 0, new MaterialCostMovement(id, new DateTime(2026, 1, day), 1, 1, quantity, net, null, null, null, null, null, null, null, null, "A1"));
        var rules = new ProfitabilityRules(0, true, false, "D1", null, 0, (_, _) => 0, true);
        // Stock 15 valued at the latest receipts: 10 at 3 and 5 at 2 gives 40/15 per unit.
        rules.Load([Receipt(1, 1, 10, 20), Receipt(2, 2, 10, 30)], [new(0, 0, "M7", "", "A1", "", default, 0, 15, null)]);
        Assert.Equal(80m, Math.Round(rules.Calculate(7, "M7", "", new DateTime(2026, 1, 5), 30, 0).Cost, 6));
        var empty = new ProfitabilityRules(0, true, false, "D1", null, 0, (_, _) => 0, true);
        // With no on-hand stock rows, the cost follows the single receipt: 10 units for a net of
        // 20. A material with no receipts gets a message instead of a cost.
        empty.Load([Receipt(1, 1, 10, 20)], []);
        Assert.Equal(20m, empty.Calculate(7, "M7", "", new DateTime(2026, 1, 5), 10, 0).Cost);
        Assert.Equal("Giriş hareketi bulunamadı.", empty.Calculate(8, "M8", "", new DateTime(2026, 1, 5), 1, 0).Message);
        // An empty Int32 value becomes DBNull, and a date is read as day.month.year. A malformed
        // decimal must be refused.
        Assert.Equal(DBNull.Value, MobileReportRules.Value("System.Int32", "", DateTime.Today));
        Assert.Equal(new DateTime(2026, 3, 4), MobileReportRules.Value("System.DateTime", "04.03.2026", DateTime.Today));
        Assert.Throws<ArgumentException>(() => MobileReportRules.Value("System.Decimal", "1,5x", DateTime.Today));
    }
}
