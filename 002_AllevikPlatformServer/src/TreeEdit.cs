/*
 * Immutable records carry tree requests: writing an analysis over selected entries with its
 * options, an action on several work orders, each named with its version, field edits to one work
 * order, and an operation entry's quantities and times.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Only Scope, Version and Selected must be supplied; the rest take defaults, with Timing starting
/// at 1 rather than 0.
/// </summary>
internal sealed record TreeAnalysisWrite(
    string Scope,
    string Version,
    TreeWorkSelection[] Selected,
    string Description = "",
    bool Urgent = false,
    int Timing = 1,
    bool Quality = false,
    int QualityId = 0,
    bool SerialLot = false);

internal sealed record TreeWorkOrderSelection(int Id, string Version);

internal sealed record TreeWorkOrderCommand(
    string Scope,
    string Action,
    TreeWorkOrderSelection[] Selected,
    bool Confirmed = false);

/// <summary>
/// Values holds each field as an unparsed JsonElement keyed by name, so whatever reads it decides
/// how to convert each value.
/// </summary>
internal sealed record TreeWorkOrderEdit(
    string Scope,
    int Id,
    string Version,
    Dictionary<string, JsonElement> Values);

internal sealed record TreeOperationEntry(
    int Operation,
    int Machine,
    int Personnel,
    decimal Quantity,
    decimal Preparation,
    decimal UnitMinutes,
    decimal Waste,
    string WasteReason = "");
