using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Field changes to one listed Nextrack document: Line 0 edits the header, Line n the n-th line.
/// </summary>
internal sealed record NextrackEdit(string Ticket, int Line, Dictionary<string, JsonElement> Changes);
