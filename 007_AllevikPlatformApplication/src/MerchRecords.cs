/*
 * Immutable data records for merch: a template save carries an optional array of questions, and a
 * plan save carries a required array of points.
 */
using System;

namespace Allevik.Platform.Application;

/// <summary>
/// Callers that omit the last two arguments get a required question with no photo required.
/// </summary>
public sealed record MerchQuestion(int Id, int Order, string Text, string? Detail, string? Type, bool Required = true, bool PhotoRequired = false);

/// <summary>Registro de datos para plantilla Merch</summary>
public sealed record MerchTemplateSave(string? Scope, string? OriginalCode, string? Version, string Code, string Name, bool Active, MerchQuestion[]? Questions);

/// <summary>
/// Coordinates are kept as strings, and the template link may be absent.
/// </summary>
public sealed record MerchPoint(int Id, int CustomerId, string ShippingCode, int? TemplateId, string Latitude, string Longitude);

/// <summary>Registro de datos para plan Merch</summary>
public sealed record MerchPlanSave(string? Scope, string? Code, string Version, string Name, DateOnly Date, string? Time, int MerchId, int? ManagerId, int? SalespersonId, int? SupportId, string? Description, MerchPoint[] Points);
