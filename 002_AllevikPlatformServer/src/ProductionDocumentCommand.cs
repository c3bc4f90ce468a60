using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// A confirmed command on one stored production document or entry, checked against the version
/// the screen opened.
/// </summary>
internal sealed record ProductionDocumentCommand(string Scope, int Id, string Version, bool Confirmed = false);

/// <summary>
/// One line of a production document screen: Id 0 is a new line; Values stay raw until the field
/// list reads them.
/// </summary>
internal sealed record ProductionDocumentLine(int Id, Dictionary<string, JsonElement> Values);
