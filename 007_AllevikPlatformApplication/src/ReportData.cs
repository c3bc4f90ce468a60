namespace Allevik.Platform.Application;

/// <summary>
/// The data a report runtime prints: the same shape as the runtimes' Snapshot, Table and Column,
/// so it is handed to them as JSON unchanged.
/// </summary>
public sealed record ReportDataSnapshot(string DataSetName, string DataMember, string ReportClass,
  IReadOnlyList<ReportDataTable> Tables, Dictionary<string, string>? ExcelInfo = null);

public sealed record ReportDataTable(string Name, IReadOnlyList<ReportDataColumn> Columns,
  IReadOnlyList<Dictionary<string, object?>> Rows);

public sealed record ReportDataColumn(string Name, string Type);
