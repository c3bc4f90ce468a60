namespace Allevik.Platform.Application;

/// <summary>
/// A personnel card field: Kind is text, integer, decimal, date or boolean; with Options the value
/// must be one of them.
/// </summary>
public sealed record PersonnelField(string Key, string Label, string Tab = "", string Kind = "text", string[]? Options = null);
/// <summary>
/// A contract section of the personnel card and the table its rows live in; a ReadOnly section is
/// written only by the payroll.
/// </summary>
public sealed record PersonnelContractMode(string Key, string Table, string Title, PersonnelField[] Fields, bool ReadOnly = false);
