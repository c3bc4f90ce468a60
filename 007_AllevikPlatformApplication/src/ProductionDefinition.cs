namespace Allevik.Platform.Application;

/// <summary>
/// A production screen: its kind, program code, legacy form, title, table, key column and header
/// fields.
/// </summary>
public sealed record ProductionDefinition(string Kind, string Program, string Form, string Title, string Table, string Key, ProductionField[] Header);
