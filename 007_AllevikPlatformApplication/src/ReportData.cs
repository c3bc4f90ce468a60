namespace Allevik.Platform.Application;

/// <summary>
/// The data a report runtime prints: the same shape as the runtimes' Snapshot, Table and Column,
/// so it is handed to them as JSON unchanged.
/// </summary>
public sealed record ReportDataSnapshot(string DataSetName, string DataMember, string ReportClass,
  IReadOnlyList<ReportDataTable> Tables, Dictionary<string, string>? ExcelInfo = null);

public sealed record ReportDataTable(string Name, IReadOnlyList<ReportDataColumn> Columns,
  IReadOnlyList<Dictionary<string, object?>> Rows);

public sealed record ReportDataColumn(string Name, string Type)
{
  /// <summary>The SQL type a column of this type holds (short is smallint, long bigint...); not sent to the runtimes.</summary>
  [System.Text.Json.Serialization.JsonIgnore]
  public System.Data.SqlDbType SqlDbType => Type switch
  {
    "short" => System.Data.SqlDbType.SmallInt, "int" => System.Data.SqlDbType.Int, "long" => System.Data.SqlDbType.BigInt,
    "decimal" => System.Data.SqlDbType.Decimal, "double" => System.Data.SqlDbType.Float, "float" => System.Data.SqlDbType.Real,
    "boolean" => System.Data.SqlDbType.Bit, "dateTime" => System.Data.SqlDbType.DateTime, "base64Binary" => System.Data.SqlDbType.VarBinary,
    _ => System.Data.SqlDbType.NVarChar
  };
}
