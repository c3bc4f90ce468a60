namespace Allevik.Platform.Server;

/// <summary>
/// A page of the material group picker. Kind 0 lists materials, 1–3 categories, subcategories and
/// groups; Filters is the grid's JSON filter list.
/// </summary>
internal sealed record BudgetLookupQuery(int Kind = 0, string? Search = null, int Page = 1, int PageSize = 50, string Sort = "code", bool Descending = false, string? Filters = null);

/// <summary>
/// The sales target report filter: GroupBy is product, salesperson or totals, Output report or
/// table, Type a target type or "" for all; Customer selects the customer based targets.
/// </summary>
internal sealed record BudgetTargetFilter(DateTime From, DateTime To, string GroupBy = "product", string Output = "report", string Type = "",
    bool Customer = false, bool Main = true, bool Other = true, bool IncludeWithoutTarget = false, string SalespersonFrom = "", string SalespersonTo = "");

/// <summary>
/// A printed budget statement: the scope and version the rows were listed under and the document
/// and free movement ids chosen (null takes all).
/// </summary>
internal sealed record BudgetStatementRequest(string Scope, string Version, DateOnly? From = null, DateOnly? To = null, bool Vat = false, int[]? DocumentIds = null, int[]? FreeIds = null);
