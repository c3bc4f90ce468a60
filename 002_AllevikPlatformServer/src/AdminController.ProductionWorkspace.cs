/*
 * Declares immutable positional records that carry a Scope and Version pair alongside payloads for
 * writing production lines, pasting operations from a source, writing route, material and
 * operation rows, and requesting work for selected lines.
 */
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;

namespace Allevik.Platform.Server;

/// <summary>
/// Header keeps each value as a raw JsonElement, so its fields stay untyped until read; omitted
/// optional arguments take the listed defaults.
/// </summary>
internal sealed record TreeProductionWrite(
    string Scope,
    string Version,
    Dictionary<string, JsonElement> Header,
    TreeProductionLine[] Lines,
    string NumberMode = "manual",
    int NumberTemplateId = 0,
    bool OutputAtVoucherDate = true,
    bool StockWarningConfirmed = false,
    string CalculationVersion = null,
    int WorkOrderId = 0,
    string WorkOrderVersion = null);

internal sealed record TreeOperationsPaste(
    string Scope,
    string Version,
    int SourceId,
    string SourceVersion);

internal sealed record TreeRouteWrite(
    string Scope,
    string Version,
    RecipeRowWrite[] Routes,
    RecipeRowWrite[] Materials,
    RecipeRowWrite[] Operations,
    bool ConfirmDelete = false);

/// <summary>
/// Quantity stays a string, so any numeric parsing happens wherever it is read.
/// </summary>
internal sealed record TreeWorkSelection(int LineId, string Quantity);

internal sealed record TreeWorkRequest(
    string Scope,
    string Version,
    TreeWorkSelection[] Selected,
    string Description = "",
    bool Urgent = false,
    int Timing = 1,
    bool Quality = false,
    int QualityId = 0,
    bool SerialLot = false);
