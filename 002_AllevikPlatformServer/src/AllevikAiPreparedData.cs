using System.Text.Json.Nodes;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The shared AI data viewer's table: a title, columns, rows and summaries, checked and copied from
/// a model so the viewer only shows what was prepared and runs no query. The model's rows are
/// positional (one cell per column); the table's rows are keyed by the columns' fields.
/// </summary>
internal static class AllevikAiPreparedData
{
    static readonly string[] Formats = ["text", "number", "date", "balance"];

    internal static JsonObject FromModel(JsonObject model, string? scope)
    {
        string Text(JsonNode? node, string name, int max) => node?.GetValueKind() == System.Text.Json.JsonValueKind.String
            && node.GetValue<string>() is { Length: > 0 } value && value.Length <= max ? value : throw new ArgumentException("AI tablo verisi geçersiz: " + name);
        var columns = model["columns"] as JsonArray ?? throw new ArgumentException("AI tablo verisi geçersiz: columns");
        var rows = model["rows"] as JsonArray ?? throw new ArgumentException("AI tablo verisi geçersiz: rows");
        if (columns.Count is < 1 or > 30 || rows.Count > 1000) throw new ArgumentException("AI tablosu en fazla 30 kolon ve 1000 satır olabilir.");
        var outColumns = new JsonArray();
        foreach (var column in columns)
        {
            var format = column?["format"]?.GetValue<string>() ?? "text";
            if (!Formats.Contains(format)) throw new ArgumentException("AI tablo kolon biçimi geçersiz.");
            outColumns.Add(new JsonObject { ["field"] = Text(column?["field"], "field", 64), ["title"] = Text(column?["title"], "title", 120), ["format"] = format });
        }
        var outRows = new JsonArray();
        foreach (var row in rows)
        {
            // Cells are positional; a scalar only, one per column.
            if (row is not JsonArray cells || cells.Count != columns.Count || cells.Any(c => c is JsonObject or JsonArray)) throw new ArgumentException("AI tablo satırı kolonlarla uyuşmuyor.");
            var item = new JsonObject();
            for (var i = 0; i < cells.Count; i++) item[outColumns[i]!["field"]!.GetValue<string>()] = cells[i]?.DeepClone();
            outRows.Add(item);
        }
        var summaries = new JsonArray();
        foreach (var item in (model["summaries"] as JsonArray) ?? [])
            summaries.Add(new JsonObject { ["label"] = Text(item?["label"], "label", 200), ["value"] = item?["value"]?.DeepClone(), ["format"] = item?["format"]?.GetValue<string>() ?? "text" });
        return new JsonObject
        {
            ["id"] = Text(model["id"], "id", 64),
            ["title"] = Text(model["title"], "title", 200),
            ["description"] = model["description"]?.GetValue<string>() ?? "",
            ["columns"] = outColumns,
            ["rows"] = outRows,
            ["summaries"] = summaries,
            ["scope"] = scope
        };
    }
}
