/*
 * Exercises the order editor's HTTP routes on a signed-in server with no database, then calls the
 * list store and batch-preview builder directly. The route test follows one request path per case.
 * It checks how validation, the demo guard and the sales edit right each end a request. The store
 * test configures a SqlCommand without opening it and reads back the parameters and SQL text the
 * store produced.
 */
using Allevik.Platform.Application;
using Allevik.Platform.Server;
using Microsoft.Data.SqlClient;
using Xunit;

namespace Allevik.Tests;

// The order editor's routes (OrdersEndpoints) on the running server, and the rules its order list
// and batch preview rest on.
public class OrderRouteTests
{
    [Fact]
    public async Task OrderRoutesAnswerThroughTheEditorsOwnCode()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(HttpMethod method, string path, string? json = null) => ServerStartTests.Send(http, method, path, json);
        // An unknown order kind in the path is answered with the editor's own error body, not a
        // routing 404.
        Assert.Equal((400, """{"error":"Sipariş türü geçersiz."}"""), await Send(HttpMethod.Get, "/api/orders/bogus"));
        // For purchases the mobile source is accepted and the demo answers an empty page, while
        // for sales the web source is refused with 400.
        Assert.Equal((200, """{"items":[],"total":0,"demo":true}"""), await Send(HttpMethod.Get, "/api/orders/purchases?source=mobile&descending=true"));
        Assert.Equal(400, (await Send(HttpMethod.Get, "/api/orders/sales?source=web")).Item1);
        // Without a database the editor runs as the demo, which opens no saved order.
        var open = await Send(HttpMethod.Get, "/api/orders/sales/5?operation=edit");
        Assert.Equal(409, open.Item1);
        Assert.Contains("Örnek ortamda sipariş değiştirilemez.", open.Item2);
        // Repeating an id in one batch is refused, and so is the hidden flag with the dispatch
        // target.
        Assert.Equal(400, (await Send(HttpMethod.Post, "/api/orders/batch/preview", """{"ids":[3,3],"target":"invoice"}""")).Item1);
        Assert.Equal(400, (await Send(HttpMethod.Post, "/api/orders/batch/preview", """{"ids":[3],"target":"dispatch","hidden":true}""")).Item1);
        // A valid batch goes on to the sales edit right, which no ERP user holds here.
        Assert.Equal(403, (await Send(HttpMethod.Post, "/api/orders/batch/preview", """{"ids":[3],"target":"invoice","scope":"1:01:1"}""")).Item1);
        // A link audit whose start date falls after its end date still answers 200.
        Assert.Equal(200, (await Send(HttpMethod.Post, "/api/orders/link-audit", """{"from":"2026-01-31","to":"2026-01-01"}""")).Item1);
    }

    [Fact]
    public void OrderListReadsOnePageOfTheKindWithinScopeAndRequest()
    {
        using var q = new SqlCommand();
        // The scope clause is written into the SQL text exactly as passed, so the caller decides
        // which divisions the list covers.
        OrderListStore.Configure(q, OrderDocumentTypes.Get("purchases"), new(Page: 3, PageSize: 20, Sort: "CariAdi", Descending: true,
            Search: " ab ", Filters: """[{"field":"GenelToplam","operator":"gt","value":"100"}]""", Source: "import", PendingConversion: true), "b.BolumKodu IN(N'01')", "01");
        // The purchases kind becomes type 1, and page 3 of size 20 skips (3 − 1) × 20 = 40 rows.
        // The search text is trimmed before it is bound.
        Assert.Equal<(object, object, object, object)>((1, 40, 20, "ab"), (q.Parameters["@type"].Value, q.Parameters["@offset"].Value, q.Parameters["@size"].Value, q.Parameters["@search"].Value));
        // The grid filter's value is bound as @gridFilter and only the column name is bracketed
        // into the text. The sort column is bracketed too, with SiparisId DESC added as a
        // tie-breaker.
        foreach (var part in new[] { "b.BolumKodu IN(N'01')", "b.Aktarim=1", "ISNULL(b.Birlestirilmis,0)=0", "b.Durumu=0 AND ISNULL(b.GerceklesmeDurumu,0) IN(0,2)",
            "[GenelToplam]>@gridFilter", "ORDER BY [CariAdi] DESC,SiparisId DESC" })
            Assert.Contains(part, q.CommandText);
        Assert.DoesNotContain("IhracatId", q.CommandText);
        // Each request has one bad value: a page size above 100, a sort name holding SQL text, the
        // web source, a start after its end, and a filter on a field outside the list's columns.
        foreach (var bad in new OrderRequest[] { new(PageSize: 101), new(Sort: "Tarih;--"), new(Source: "web"),
            new(From: new(2026, 2, 1), To: new(2026, 1, 1)), new(Filters: """[{"field":"GizliBelge","operator":"eq","value":"1"}]""") })
            Assert.Throws<ArgumentException>(() => OrderListStore.Validate(bad));
    }

    [Fact]
    public void BatchPreviewItemsTakeTheBatchPrefixOnlyWhenNumbered()
    {
        using var json = System.Text.Json.JsonDocument.Parse("""
{"header":{"Turu":8,"No":"","Tarih":"2026-03-01T00:00:00","Vade":"2026-03-01T00:00:00","CariId":5},"lines":[],"scope":"1:01:1",
 "orderConversion":{"id":4,"version":"v","target":"invoice","skipInactive":true}}
""");
        // With no numbering pair the batch item keeps manual numbering, and with a prefix and
        // number it switches to batch-prefix. The skipInactive flag is taken from the
        // orderConversion block.
        var plain = OrderEditorService.BatchItem(json.RootElement, "invoice", null);
        var numbered = OrderEditorService.BatchItem(json.RootElement, "invoice", new("A", 4));
        Assert.Equal(("manual", "batch-prefix", true), (plain.Document.NumberingMode, numbered.Document.NumberingMode, numbered.Source.SkipInactive));
    }
}
