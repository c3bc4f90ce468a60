/*
 * Covers production rules called directly, plus the production groups on a signed-in server with
 * no database section. The direct tests cover subcontract states, field-typed screen parsing, file
 * checks, tree work order gates, stock checks, tree nesting, recipe totals and a full tree cost.
 * The route test checks that each group answers on its own path, with a demo answer, the demo
 * guard (409), the edit right (403) or validation (400). It then builds services separately to
 * call the print filters. The cost test builds an in-memory entity graph and price table, then
 * asks the cost engine for one tree's total.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Xunit;

namespace Allevik.Tests;

public class ProductionTests
{
    [Fact]
    public void SubcontractStatesFollowMovementsAndCommands()
    {
        // State 3 is the partial-arrival text, which AfterDelete below also returns for a
        // part-returned record. A state outside the known set throws.
        Assert.Equal("Kısmi Geldi", SubcontractProductionRules.State(3));
        Assert.Throws<ArgumentException>(() => SubcontractProductionRules.State(6));
        Assert.Throws<CardRuleException>(() => SubcontractProductionRules.MovementAllowed(0));
        // With 100 planned and 60 dispatched, 40 remain. An overdispatch of 120 is clamped to 0
        // rather than going negative.
        Assert.Equal(40m, SubcontractProductionRules.DispatchRemaining(100, 60, 20));
        Assert.Equal(0m, SubcontractProductionRules.DispatchRemaining(100, 120, 0));
        // 100 − 70 − 5 leaves 25 to return. A return of 31 is refused because only 30 remain
        // beyond the 70.
        Assert.Equal(25m, SubcontractProductionRules.ReturnRemaining(100, 70, 5));
        Assert.Throws<ArgumentException>(() => SubcontractProductionRules.ValidateReturn(100, 70, 31));
        // Deleting the last dispatch returns a planned record to planned; all back (waste counted) completes it.
        Assert.Equal(1, SubcontractProductionRules.AfterDelete(9, 0, 0, 0));
        // The 95 returned plus 5 waste equal the 100 sent, so the record moves to state 4. With
        // only 40 back it goes to the partial state 3.
        Assert.Equal(4, SubcontractProductionRules.AfterDelete(9, 100, 95, 5));
        Assert.Equal(3, SubcontractProductionRules.AfterDelete(9, 100, 40, 0));
        // Cancelling from state 1 gives state 5. From state 2 with one movement recorded, cancel
        // is refused as a card rule, and an unknown command throws ArgumentException.
        Assert.Equal(5, SubcontractProductionRules.Command("cancel", 1, 0, 0));
        Assert.Throws<CardRuleException>(() => SubcontractProductionRules.Command("cancel", 2, 1, 0));
        Assert.Throws<ArgumentException>(() => SubcontractProductionRules.Command("reopen", 2, 1, 0));
    }

    [Fact]
    public void ScreenValuesAreReadByTheirFieldTypes()
    {
        var values = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>("""{"No":"A-1","Tarih":"2026-03-04","MalzemeId":7,"KarOrani":"12.5","EkOran1":null}""")!;
        // Each value is read by its field's type in the header definition, so the date string
        // becomes a DateTime and the quoted 12.5 a decimal.
        var row = ProductionDefinitions.Parse(CostProductTrees.Header, values);
        Assert.Equal(("A-1", new DateTime(2026, 3, 4), 7, 12.5m), (row["No"], row["Tarih"], row["MalzemeId"], row["KarOrani"]));
        Assert.Null(row["EkOran1"]);
        // A field missing from the input is not added to the row, while an explicit null is kept
        // as null.
        Assert.False(row.ContainsKey("Aciklama"));
        // A percent sign makes the decimal unreadable, and Id is refused as a field the screen may
        // not set.
        Assert.Throws<ArgumentException>(() => ProductionDefinitions.Parse(CostProductTrees.Header, JsonSerializer.Deserialize<Dictionary<string, JsonElement>>("""{"KarOrani":"%12"}""")!));
        Assert.Throws<ArgumentException>(() => ProductionDefinitions.Parse(CostProductTrees.Header, JsonSerializer.Deserialize<Dictionary<string, JsonElement>>("""{"Id":1}""")!));
        // The version is computed from content, so equal objects give equal versions and a changed
        // value gives a different one.
        Assert.Equal(SectoralDefinitionStore.Version(new { a = 1 }), SectoralDefinitionStore.Version(new { a = 1 }));
        Assert.NotEqual(SectoralDefinitionStore.Version(new { a = 1 }), SectoralDefinitionStore.Version(new { a = 2 }));
    }

    [Fact]
    public void CardFilesAreCheckedByContentAndName()
    {
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2];
        // Gallery files are checked by their leading bytes, so bytes that do not match are refused
        // even under an image name.
        Assert.Equal(png, MaterialFileRules.Decode("gallery", Convert.ToBase64String(png), "a.png"));
        Assert.Throws<ArgumentException>(() => MaterialFileRules.Decode("gallery", Convert.ToBase64String([1, 2, 3]), "a.png"));
        // Text that is not Base64 is refused, and so is a name that is only separators and spaces.
        Assert.Throws<ArgumentException>(() => MaterialFileRules.Decode("documents", "not base64", "a.pdf"));
        Assert.Throws<ArgumentException>(() => MaterialFileRules.Decode("documents", Convert.ToBase64String([1]), " / "));
        // Only the last path segment is kept, and the MIME type is found from the extension
        // whatever its case.
        Assert.Equal("rapor.pdf", MaterialFileRules.FileName(@"C:\belgeler\rapor.pdf"));
        Assert.Equal("application/pdf", PropertyTypeCards.DocumentMime("Rapor.PDF"));
    }

    // The groups as Main joins them, through the running server signed in with the access key,
    // without a Database section.
    [Fact]
    public async Task ProductionGroupsAnswerThroughTheirOwnCode()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(HttpMethod method, string path, string? json = null) => ServerStartTests.Send(http, method, path, json);
        var trees = await Send(HttpMethod.Get, "/api/production/cost-trees");
        Assert.Equal(200, trees.Item1);
        // Cost trees list in demo scope, but opening or saving one hits the demo guard.
        Assert.Contains("\"scope\":\"demo\"", trees.Item2);
        Assert.Equal(409, (await Send(HttpMethod.Get, "/api/production/cost-trees/5")).Item1);
        Assert.Equal(409, (await Send(HttpMethod.Post, "/api/production/cost-trees/save", """{"scope":"demo","id":0,"version":"","header":{},"lines":[]}""")).Item1);
        Assert.Equal(409, (await Send(HttpMethod.Get, "/api/production/subcontracts")).Item1);
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/production/subcontracts/save", """{"scope":"x","action":"new"}""")).Item1);
        Assert.Contains("\"demo\":true", (await Send(HttpMethod.Get, "/api/production/costing")).Item2);
        Assert.Equal(409, (await Send(HttpMethod.Get, "/api/production/free")).Item1);
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/production/free/delete", """{"scope":"x","id":1,"version":"v","confirmed":true}""")).Item1);
        Assert.Contains("\"demo\":true", (await Send(HttpMethod.Get, "/api/production/trees")).Item2);
        Assert.Equal(409, (await Send(HttpMethod.Get, "/api/production/tree-work-orders")).Item1);
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/production/tree-work-orders/command", """{"scope":"x","action":"start","selected":[]}""")).Item1);
        Assert.Contains("\"scope\":\"demo\"", (await Send(HttpMethod.Get, "/api/sectoral/construction/manufacturing")).Item2);
        // Reopen is refused with 400 where approve, with the same body, reaches the edit right and
        // gets 403.
        Assert.Equal(400, (await Send(HttpMethod.Post, "/api/sectoral/construction/manufacturing/reopen", """{"scope":"x","id":1,"version":"v"}""")).Item1);
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/sectoral/construction/manufacturing/approve", """{"scope":"x","id":1,"version":"v"}""")).Item1);
        Assert.Equal(409, (await Send(HttpMethod.Post, "/api/production/costing/prepare", """{"scope":"demo","filter":{"from":"2026-01-01","to":"2026-01-31"}}""")).Item1);
        // The production document and tree work order prints of the report chain: a bad filter is
        // refused before anything opens, a good one reaches the demo guard.
        ServerStartTests.Start(false, null, out var services);
        using (var scope = services.CreateScope())
        {
            var documents = scope.ServiceProvider.GetRequiredService<ProductionDocumentService>();
            // A document id together with a customer id is rejected as a filter. The document id
            // alone passes and stops at the demo guard with 409.
            await Assert.ThrowsAsync<ArgumentException>(() => documents.Print(new ReportPrintFilter(9, 7, DocumentId: 5, CustomerId: 3), default));
            Assert.Equal(409, (await Assert.ThrowsAsync<CardRuleException>(() => documents.Print(new ReportPrintFilter(9, 7, DocumentId: 5), default))).Status);
            // This filter is refused by the tree work order print before anything opens.
            await Assert.ThrowsAsync<ArgumentException>(() => new TreeWorkOrderService(documents).Print(new ReportPrintFilter(9, 11), default));
        }
    }

    [Fact]
    public void TreeWorkOrderStatesGateCommandsAndTime()
    {
        // Start is allowed from state 3 but refused from state 1. Pause from 0 and operation entry
        // from 2 are card-rule refusals, while an unknown command is an ArgumentException.
        TreeWorkOrderRules.DemandState(3, "start");
        Assert.Throws<CardRuleException>(() => TreeWorkOrderRules.DemandState(1, "start"));
        Assert.Throws<CardRuleException>(() => TreeWorkOrderRules.DemandState(0, "pause"));
        Assert.Throws<CardRuleException>(() => TreeWorkOrderRules.DemandState(2, "operation-entry"));
        Assert.Throws<ArgumentException>(() => TreeWorkOrderRules.DemandState(0, "reopen"));
        // State 3 matches filter 0 and state 4 does not. A filter value of 7 is refused.
        Assert.True(TreeWorkOrderRules.Matches(3, 0));
        Assert.False(TreeWorkOrderRules.Matches(4, 0));
        Assert.Throws<ArgumentException>(() => TreeWorkOrderRules.Matches(0, 7));
        var start = new DateTime(2026, 1, 1, 8, 0, 0);
        // 90 minutes after the start are added to the 10 already logged, giving 100. With no start
        // time the logged 10 stands.
        Assert.Equal(100m, TreeWorkOrderRules.Elapsed(10, start, start.AddMinutes(90)));
        Assert.Equal(10m, TreeWorkOrderRules.Elapsed(10, null, start));
        // 50 of 150 is 33.33 percent, rounded to two places. A zero plan gives 0 instead of
        // dividing by zero.
        Assert.Equal(33.33m, TreeWorkOrderRules.Completion(150, 50));
        Assert.Equal(0m, TreeWorkOrderRules.Completion(0, 5));
    }

    [Fact]
    public void StockLevelsStopOrWarnAndTreeLinesNestWithoutLoops()
    {
        var issues = InvoiceStockRules.Check(50, 45, 0, 2, 1, 10).ToArray();
        // The first call yields one non-blocking safety warning.
        Assert.Equal("safety", Assert.Single(issues).Kind);
        Assert.False(issues[0].Blocking);
        // The second call yields one blocking issue, whose message names the stop and the material
        // code.
        var blocking = Assert.Single(InvoiceStockRules.Check(40, 45, 0, 2, 0, 0));
        Assert.True(blocking.Blocking);
        Assert.Contains("Negatif Stok Seviye İşlem Durduruldu: M1", InvoiceStockRules.Describe(blocking, "M1", "Vida", 40, 45, 0, 0).Message);
        Assert.Empty(InvoiceStockRules.Check(40, 45, 0, 0, 3, 0));
        // In the chain 1 ← 2 ← 3 the root has depth 0, so item 3 is at depth 2. A two-item loop is
        // refused, and so is a parent id that is not in the list.
        var depths = ProductTrees.HierarchyDepths([(1, 0), (2, 1), (3, 2)]);
        Assert.Equal(2, depths[3]);
        Assert.Throws<ArgumentException>(() => ProductTrees.HierarchyDepths([(1, 2), (2, 1)]));
        Assert.Throws<ArgumentException>(() => ProductTrees.HierarchyDepths([(1, 9)]));
        Assert.True(ProductTrees.AllowsMaterial("route-materials", 3));
        Assert.False(ProductTrees.AllowsMaterial("products", 4));
        // Each total is consistent with the first value of each row times its matching weight:
        // gross 2 × 1.5 + 4 × 1 = 7, net 2 × 1.2 + 4 × 1 = 6.4, volume 2 × 0.5 + 4 × 0 = 1.
        var totals = ProductionRecipeMath.Calculate(false, 1, 1, [new(2, 1, 0, 0, 1.5m, 1.2m, 0.5m), new(4, 1, 0, 0, 1, 1, 0)], new(0, 0, 0, 0, 0, 0), 0, 0, 0, 1, 0, 0, 0);
        Assert.Equal((7m, 6.4m, 1m), (totals.GrossWeight, totals.NetWeight, totals.Volume));
    }

    [Fact]
    public void TreeCostAddsEveryRecipeRowTheBaseOperationsAndNestedRoutingForTheirQuantity()
    {
        var graph = new ProductTreeCostEngine.Erp_EntitiyEntities();
        var prices = new ProductTreeCostEngine.Prices();
        // Materials 40 and 50 are given type 2 and are also the main materials of trees 2 and 3,
        // which tree rows reach through them.
        foreach (var (id, type) in new[] { (10, 0), (20, 0), (21, 0), (30, 0), (31, 0), (40, 2), (50, 2), (60, 0) })
            graph.Malzemeler.Add(new() { MalzemeId = id, Turu = (short)type, Kodu = "M" + id, Adi = "M" + id });
        foreach (var (id, material) in new[] { (1, 10), (2, 40), (3, 50) })
            graph.UrunAgaclari.Add(new() { Id = id, AnaMalzemeId = material, Aktif = true, Miktar = 1, BirimCarpan = 1, Tarih = new DateTime(2026, 3, 1) });
        foreach (var (tree, material, quantity) in new[] { (1, 20, 1m), (1, 21, 1m), (1, 40, 3m), (2, 50, 2m), (3, 60, 1m) })
            graph.UrunAgaciDetaylari.Add(new() { AgacId = tree, MalzemeId = material, BrutMiktar = quantity, BrmCarpan = 1 });
        // Material 20 has a simple recipe (2 of 30 and 1 of 31), and material 21 has a base
        // operation (1 minute of operation 5).
        graph.MalzemeBasitRecete.Add(new() { MalzemeId = 20, ReceteMalzemeId = 30, AnaMiktari = 2, BrmCarpani = 1 });
        graph.MalzemeBasitRecete.Add(new() { MalzemeId = 20, ReceteMalzemeId = 31, AnaMiktari = 1, BrmCarpani = 1 });
        graph.UretimOperasyonlari.Add(new() { Id = 5, No = "K", Adi = "Kesim", DkBasiMaliyet = 3, DkBasiMaliyetHazirlik = 0 });
        graph.MalzemeBasitOperasyon.Add(new() { MalzemeId = 21, OperasyonId = 5, IslemSuresiDk = 1, HazirlikSuresiDk = 0 });
        graph.UrunAgacOperasyonlari.Add(new() { Agacıd = 3, OperasyonId = 5, BirimIslemSuresiDk = 1, HazirlikSuresiDk = 0 });
        // Last prices are keyed by material id and 1. Material 20 has no price of its own, so its
        // cost comes from its recipe.
        foreach (var (id, price) in new[] { (30, 5m), (31, 7m), (21, 4m), (60, 1m) }) prices.Last[(id, 1)] = new(price, prices.Now);
        var result = new ProductTreeCostEngine(graph, prices).MaliyetGoster(1, 2, false, false);
        // Recipe 2 × 5 + 7 = 17; base operation 3 + price 4 = 7; tree 3 is needed 2 × 3 = 6 times:
        // material 6 and routing 6 minutes at 3 = 18.
        Assert.Equal(48m, result.ToplamMaliyet);
        // 17 + 7 + 6 + 18 = 48 in total. The sub-tree line carries only its material share, which
        // is 6.
        Assert.Equal(6m, result.RaporDetay.Single(k => k.KalemTuru == "Alt Ağaç").ToplamMaliyet);
    }
}
