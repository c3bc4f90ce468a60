/*
 * Immutable records that carry cost-tree data: a write payload, a command identifying one tree by
 * scope, id and version, and a snapshot of untyped dictionaries.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Callers that omit the numbering arguments get NumberMode "manual" and NumberTemplateId 0.
/// </summary>
internal sealed record CostTreeWrite(string Scope, int Id, string Version,
    Dictionary<string, JsonElement> Header, RecipeRowWrite[] Lines,
    string NumberMode = "manual", int NumberTemplateId = 0);

internal sealed record CostTreeCommand(string Scope, int Id, string Version);

internal sealed record CostTreeSnapshot(Dictionary<string, object?> Header, Dictionary<string, object?>[] Lines,
    Dictionary<string, object?>[] Operations);
