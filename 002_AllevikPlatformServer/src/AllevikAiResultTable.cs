/*
 * Turns an earlier customer_balances or material_stocks tool result into the model used by the
 * shared table viewer. It copies the stored rows column by column and runs no new query. The
 * description tells the reader what the table does and does not show.
 */
using System.Text.Json.Nodes;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

// Önceki sorgu sonucunu şeffaf biçimde gösterme aracı paketi.
// Yalnız çalışma belleğindeki önceki-sonuç tablosu `data` argümanıyla kabul edilir;
// tanımsız reportId / SQL / tablo yolu burada karşılanmaz.
internal static class AllevikAiResultTable
{
    /// <summary>
    /// Returns null for any other tool, for a status other than ok or not_found, or when rows is
    /// not an array. Capture stores that null as LastPreparedData, so a later show-table request
    /// reports that there is no earlier data.
    /// </summary>
    internal static JsonObject? Prepare(string tool, JsonNode data, string? scope)
    {
        var status = data["status"]?.GetValue<string>();
        if (status is not ("ok" or "not_found")) return null;
        if (data["rows"] is not JsonArray rows) return null;

        // Customer results always get six columns, and stock results get four. The four cost
        // columns are added only when priceAccess is "allowed".
        var customers = tool == "customer_balances";
        if (!customers && tool != "material_stocks") return null;
        var columns = customers
            ? new (string Field, string Title, string Format)[]
            {
                ("code", "Cari Kodu", "text"),
                ("name", "Cari Adı", "text"),
                ("balanceValue", "Bakiye", "number"),
                ("currency", "Para Birimi", "text"),
                ("currencyBalanceValue", "Döviz Bakiyesi", "number"),
                ("currencyCode", "Döviz Türü", "text")
            }
            : new (string Field, string Title, string Format)[]
            {
                ("code", "Malzeme Kodu", "text"),
                ("name", "Malzeme Adı", "text"),
                ("unit", "Brm", "text"),
                ("stock", "Stok", "number")
            };
        // Maliyet kolonları yalnız fiyat/tutar alanları üretilmiş sonuçta var; erişim
        // reddedilmişse uydurulmaz, tutar vs. miktar ayrımı korunur.
        if (!customers && data["priceAccess"]?.GetValue<string>() == "allowed")
            columns = [.. columns,
                ("unitCost", "Birim Maliyet (TRY)", "number"),
                ("costSource", "Maliyet Kaynağı", "text"),
                ("costDate", "Maliyet Tarihi", "date"),
                ("stockValue", "Stok Tutarı (TRY)", "number")];
        // Each column becomes an object with field, title and format. The viewer matches it by
        // position with the cells of every row.
        var columnArray = new JsonArray(columns.Select(c => (JsonNode)new JsonObject
        {
            ["field"] = c.Field, ["title"] = c.Title, ["format"] = c.Format
        }).ToArray());
        var copiedRows = new JsonArray();
        foreach (var node in rows)
        {
            var row = new JsonArray();
            // Cells follow the column order, and a field that is missing gives a null cell.
            // DeepClone is needed because a JsonNode can belong to only one parent, and the source
            // nodes still belong to data.
            foreach (var column in columns) row.Add(node?[column.Field]?.DeepClone());
            copiedRows.Add(row);
        }
        // The total is printed as it stands. For example, 25 fetched rows with a total of 140
        // gives "getirilen 25 satırı; toplam eşleşme: 140", and a missing total leaves the value
        // empty.
        var description = $"Önceki sorgunun getirilen {rows.Count} satırı; toplam eşleşme: {data["total"]}.";
        if (data["truncated"]?.GetValue<bool>() is true) description += " Tüm eşleşmeler değil, önceki sorgudan getirilen satırlar gösterilir.";
        // Maliyet tanımı yalnız fiyat/tutar alanları üretilmiş sonuçta anlatılır —
        // erişim reddedilmişse maliyet kolonu da yoktur.
        if (!customers && data["priceAccess"]?.GetValue<string>() == "allowed")
            description += " Maliyet: son alış → üretimden giriş → devir giriş. Tutar = stok × birim maliyet; FIFO/ortalama değildir.";
        // Erişim reddiyse boş tutarların nedeni açıkça söylenir.
        if (!customers && data["priceAccess"]?.GetValue<string>() == "forbidden")
            description += " Fiyat/tutar alanlarını görme yetkisi kapalı; yalnız miktarlar gösterilir.";
        description += " Yeni tarih filtresi, sorgu veya hesap uygulanmadı.";
        // The scope is passed through to FromModel. The source is copied afterwards, and Chat
        // reads it: a source starting with "Malzemeler" triggers the extra material-amount
        // permission check before display.
        var prepared = AllevikAiPreparedData.FromModel(new JsonObject
        {
            ["id"] = tool,
            ["title"] = customers ? "Cari Bakiye Sorgu Sonucu" : "Malzeme Stok Sorgu Sonucu",
            ["description"] = description,
            ["columns"] = columnArray,
            ["rows"] = copiedRows,
            ["summaries"] = new JsonArray()
        }, scope);
        prepared["source"] = data["source"]?.DeepClone();
        return prepared;
    }
}
