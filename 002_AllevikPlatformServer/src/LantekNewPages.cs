/*
 * Declares immutable records for editor save payloads and price calculation commands and proofs;
 * they hold no logic, and their value equality compares Dictionary and array members by reference,
 * not by contents.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal sealed record LantekNewEditorLine(
    int Id,
    string Key,
    Dictionary<string, JsonElement> Changes,
    string Calculation = "");

/// <summary>
/// Callers that omit the optional parameters get manual number mode, template id 0 and every
/// Continue flag false.
/// </summary>
internal sealed record LantekNewEditorSave(
    string Scope,
    string Version,
    Dictionary<string, JsonElement> Changes,
    LantekNewEditorLine[] Lines,
    string NumberMode = "manual",
    int NumberTemplateId = 0,
    bool ContinueMissingRequest = false,
    bool ContinueMissingCustomer = false,
    bool ContinueBelowWithholding = false,
    bool ContinueLinked = false);

internal sealed record LantekNewCalculationCommand(
    string Scope,
    int LineId,
    string Key,
    string LineVersion,
    LantekNewPriceInputs Inputs,
    decimal VatRate,
    decimal WithholdingRate);

/// <summary>
/// Carries every field of the calculation command plus JobId, Net and Expires.
/// </summary>
internal sealed record LantekNewCalculationProof(
    string Scope,
    int JobId,
    int LineId,
    string Key,
    string LineVersion,
    LantekNewPriceInputs Inputs,
    decimal VatRate,
    decimal WithholdingRate,
    decimal Net,
    DateTime Expires);
