using System.Text.Json.Serialization;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>
/// The analysis a client works on, carried as a protected token: bound to the user, company and
/// database scope that issued it; Id and Version are those of the saved analysis (0 and "" when new).
/// </summary>
internal sealed record RiskAnalysisDraft(int Actor, string Company, int Id, string Version, RiskAnalysisLine[] Lines, DateTime Created, int CompanyId, string DatabaseScope, Guid RequestId);

/// <summary>
/// The notes a user edits on one line of the draft.
/// </summary>
internal sealed record RiskNoteEdit(int CariId, int Id, string? SistemNotu, string? YoneticiNotu, string? KullaniciNotu);

/// <summary>
/// Analyze: the customers with movements From..To (an open side is unbounded) or orders from
/// OrderFrom on are (re)calculated into the draft; TaxGroup counts open dispatches with VAT.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record RiskAnalysisRequest(string? Token, DateTime? From, DateTime? To, DateTime OrderFrom, bool TaxGroup = false, RiskNoteEdit[]? Notes = null);

/// <summary>
/// Save or refresh a draft with the analysis date and description.
/// </summary>
internal sealed record RiskAnalysisSave(string? Token, DateTime Date, string? Description = null, RiskNoteEdit[]? Notes = null);

/// <summary>
/// The risk approval form's invoice list: Mode names the list, From/To bound the invoice dates
/// (null is open), NoFrom/NoTo the invoice numbers, IncludeDispatch adds open dispatches, OpenOnly
/// keeps unpaid invoices only; Departments, Types and Visibility narrow further when set.
/// </summary>
internal sealed record RiskReportRequest(string Mode, DateTime Date, int OrderId, DateTime? From, DateTime? To, string? NoFrom, string? NoTo, bool IncludeDispatch, bool OpenOnly,
    string[]? Departments, int[]? Types, string? Visibility);
