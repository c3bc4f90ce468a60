/*
 * One dispatch line with its id, version, serial ids and quantity, which JSON may supply as a
 * number or a string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

public sealed record ConsignmentDispatchLine(int Id,
    string Version,
    [property: JsonNumberHandling(
        JsonNumberHandling.AllowReadingFromString)] decimal Quantity,
    int[] SerialIds,
    bool OriginalSerialsConfirmed = false);
