/*
 * Declares immutable records: one pairs a ticket with raw JSON changes keyed by name and a line
 * defaulting to 0, and the other bundles dictionaries, lists, a project id, a status and error
 * text.
 */
namespace Allevik.Platform.Server;

internal sealed record MayaEdit(string Ticket, Dictionary<string, System.Text.Json.JsonElement> Changes, int Line = 0);
internal sealed record MayaState(
    Dictionary<string, object?> SourceCustomer, Dictionary<string, object?> Customer, Dictionary<string, object?> Branch,
    Dictionary<string, object?> Sales, Dictionary<string, object?> ListedSales, Dictionary<string, object?> Project,
    Dictionary<string, object?> Payment, Dictionary<string, object?> Existing, List<Dictionary<string, object?>> Materials,
    List<Dictionary<string, object?>> Warehouses, int ProjectId, string ErpStatus, string Error);
