/*
 * Holds the snapshot a request deserializes into: named tables with typed columns, rows of JSON
 * values keyed by column name, and optional Excel header lines.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Allevik.ReportRuntime {
 public sealed class Column { public string Name; public string Type; }
 public sealed class Table { public string Name; public List<Column> Columns; public List<Dictionary<string,JToken>> Rows; }
 public sealed class Snapshot { public string DataSetName; public string DataMember; public string ReportClass; public List<Table> Tables; public Dictionary<string,string> ExcelInfo; }
}
