/*
 * Declares immutable positional records that carry service contract data: a contract with its
 * lines, an action request with optional period, date and state, and a maintenance entry.
 */
using System;

namespace Allevik.Platform.Application;

public sealed record ServiceContractLine(int Id, int MaterialId, decimal Quantity, decimal Price);

/// <summary>
/// Callers that omit the last two arguments get NumberingMode "manual" and NumberTemplateId 0.
/// </summary>
public sealed record ServiceContractSave(
    string Scope,
    int Id,
    string Version,
    string Number,
    int CustomerId,
    DateTime From,
    DateTime To,
    int Type,
    int State,
    int PeriodType,
    int PeriodValue,
    string Description,
    ServiceContractLine[] Lines,
    string NumberingMode = "manual",
    int NumberTemplateId = 0);

public sealed record ServiceContractCommand(
    string Scope,
    int Id,
    string Version,
    string Action,
    int? PeriodId = null,
    DateTime? SpecialDate = null,
    int? State = null);

/// <summary>
/// Completed defaults to true, while CompletedAt must still be passed, even if null.
/// </summary>
public sealed record ServiceContractMaintenance(
    string Scope,
    int Id,
    string Version,
    int PeriodId,
    int PersonnelId,
    string Subject,
    string Description,
    DateTime? CompletedAt,
    bool Completed = true);
