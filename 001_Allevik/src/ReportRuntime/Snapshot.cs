/*
 * Data shapes for a report snapshot read from JSON: named tables with named, typed columns and
 * rows that map column names to raw JSON values.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Allevik.ReportRuntime;

public sealed class Column
{
    public string Name;
    public string Type;
}

public sealed class Table
{
    public string Name;
    public List<Column> Columns;
    public List<Dictionary<string, JToken>> Rows;
}

public sealed class Snapshot
{
    public string DataSetName;
    public string DataMember;
    public string ReportClass;
    public List<Table> Tables;
    public Dictionary<string, string> ExcelInfo;
}
