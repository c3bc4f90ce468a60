// Stand-in for DevExpress.DataAccess.Json (JsonDataSource; DevExpress is not served by any
// registry): Fill reads the JSON text into tables shaped by the schema — one table per array node
// of the root, one column per property node.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace DevExpress.DataAccess.Json
{
    public enum JsonNodeType { Object, Array, Property }

    public sealed class JsonSchemaNode
    {
        public JsonSchemaNode(string name, bool selected, JsonNodeType nodeType, Type type = null) { Name = name; Selected = selected; NodeType = nodeType; Type = type; }
        public string Name { get; set; }
        public bool Selected { get; set; }
        public JsonNodeType NodeType { get; set; }
        public Type Type { get; set; }
        public List<JsonSchemaNode> Nodes { get; } = new List<JsonSchemaNode>();
    }

    public abstract class JsonSourceBase { internal abstract string Json(); }

    public sealed class CustomJsonSource : JsonSourceBase
    {
        public CustomJsonSource(string json) { JsonString = json; }
        public string JsonString { get; set; }
        internal override string Json() => JsonString;
    }

    public sealed class JsonDataSource : IDisposable
    {
        public string Name { get; set; }
        public JsonSourceBase JsonSource { get; set; }
        public JsonSchemaNode Schema { get; set; }
        internal DataSet Data { get; private set; }

        public void Fill()
        {
            if (JsonSource == null) throw new InvalidOperationException("The JSON source is not set.");
            JObject root = JObject.Parse(JsonSource.Json());
            var data = new DataSet(Name ?? "JsonDataSource");
            // Only arrays that sit directly under the JSON root become tables, and arrays or
            // objects nested inside their items are not read; the DevExpress JSON data source also
            // exposes nested collections as members.
            foreach (JsonSchemaNode node in Schema?.Nodes.Where(n => n.Selected && n.NodeType == JsonNodeType.Array) ?? Enumerable.Empty<JsonSchemaNode>())
            {
                var table = data.Tables.Add(node.Name);
                var columns = node.Nodes.Where(n => n.Selected && n.NodeType == JsonNodeType.Property).ToList();
                foreach (JsonSchemaNode column in columns) table.Columns.Add(column.Name, column.Type ?? typeof(string));
                foreach (JObject item in (root[node.Name] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                {
                    DataRow row = table.NewRow();
                    foreach (JsonSchemaNode column in columns)
                    {
                        JToken value = item[column.Name];
                        row[column.Name] = value == null || value.Type == JTokenType.Null ? DBNull.Value : value.ToObject(column.Type ?? typeof(string));
                    }
                    table.Rows.Add(row);
                }
            }
            Data = data;
        }

        public void Dispose() { }
    }
}
