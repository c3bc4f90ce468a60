namespace Allevik.Platform.Application;

/// <summary>
/// The rows one imported document writes, in order; Root is the index of the document's own row.
/// </summary>
public sealed record ImportedRecordGraph(ImportedGraphRecord[] Records, int Root = 0);
/// <summary>
/// A row to insert into Table with key column Key; each reference fills a field with the key of
/// an earlier row of the graph.
/// </summary>
public sealed record ImportedGraphRecord(string Table, string Key, Dictionary<string, object?> Values, params ImportedGraphReference[] References);
public sealed record ImportedGraphReference(string Field, int Record);
/// <summary>
/// Who imports and when: company, department, user id and display name.
/// </summary>
public sealed record ImportedRecordActor(string Company, string Department, int UserId, string? UserName, DateTime Now);
