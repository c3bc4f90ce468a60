using System.Collections.Generic;
using System.Text.Json;

namespace Allevik.Platform.Server;
/// <summary>
/// Values are the card's columns; Lines and Animals are read only for feed documents.
/// </summary>
internal sealed record FarmSave(
    int Id,
    string Version,
    string Scope,
    Dictionary<string, JsonElement>? Values,
    FarmLine[]? Lines = null,
    int[]? Animals = null,
    bool ConfirmWarnings = false);

/// <summary>One feed line; a null LotId keeps the line's stored lot.</summary>
internal sealed record FarmLine(
    int Id,
    int MaterialId,
    int Sequence,
    decimal Quantity,
    decimal Price,
    int? LotId = null,
    string? Description = null);

/// <summary>The signed-in user, company and customer rights a FarmStore works under.</summary>
internal sealed record FarmContext(
    string Company,
    int UserId,
    string UserName,
    string Scope,
    CustomerAccess Access,
    string Department);
