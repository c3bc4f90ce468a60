/*
 * Immutable records for a ticket-based delete request, unconfirmed unless Confirmed is passed, and
 * the snapshot and row data that go with it.
 */
using System.Text.Json;
namespace Allevik.Platform.Server;
internal sealed record DalberaExcelDelete(string Ticket, bool Confirmed = false);
internal sealed record DalberaExcelDeleteSnapshot(string[] Numbers, string State, string Authority, long Expiry);
/// <summary>
/// Each section holds name-to-value maps whose values may be null.
/// </summary>
internal sealed record DalberaExcelDeleteRow(Dictionary<string,object?> Header, Dictionary<string,object?> Customer,
List<Dictionary<string,object?>> Lines, List<Dictionary<string,object?>> Movements, List<Dictionary<string,object?>> Materials);
