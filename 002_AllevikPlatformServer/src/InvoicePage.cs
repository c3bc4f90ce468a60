namespace Allevik.Platform.Server;

/// <summary>
/// A page request of a document list: Page from 1, PageSize rows, ordered by Sort (Descending),
/// narrowed by Search, the grid Filters (JSON), the dates From–To, Status ("all", "pending",
/// "invoiced"), document Type (0: all) and Visibility.
/// </summary>
internal sealed record InvoiceRequest(int Page, int PageSize, string Sort, bool Descending, string? Search, string? Filters,
    DateOnly? From, DateOnly? To, string Status, int Type, string Visibility);

/// <summary>
/// One page of a document list: its rows, the total row count, whether it is sample data, the
/// totals (null when prices are hidden), the totals by currency, the columns missing from the
/// database, what the user may see (Capabilities) and the summary rows.
/// </summary>
internal sealed record InvoicePage(IReadOnlyList<Dictionary<string, object?>> Items, int Total, bool Demo, object? Totals,
    IReadOnlyList<Dictionary<string, object?>> Currencies, IReadOnlyList<string> Missing, object Capabilities,
    IReadOnlyList<Dictionary<string, object?>> Summary);

/// <summary>One change-log entry of a document: its header, details, the earlier state as HTML and where that HTML is served.</summary>
internal sealed record InvoiceRecordDetail(string Header, string Details, string? Html, string? HtmlUrl);
