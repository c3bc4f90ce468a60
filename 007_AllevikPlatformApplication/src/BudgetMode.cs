namespace Allevik.Platform.Application;

/// <summary>
/// A budget screen: its key, program code, table with its id and company columns, legacy form
/// name, title and the fields it edits.
/// </summary>
public sealed record BudgetMode(string Key, string Program, string Table, string Id, string Company, string Form, string Title, params BudgetField[] Fields);
/// <summary>
/// Kind is text, decimal, date, boolean, select or group; a select takes one of Options.
/// </summary>
public sealed record BudgetField(string Key, string Label, string Kind, bool Required = false, string[]? Options = null);
