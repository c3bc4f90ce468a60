/*
 * Dispatch request carrying numbering mode and template, carrier, driver, warning date, lines and
 * an optional number approval.
 */
using System.Text.Json.Serialization;

namespace Allevik.Platform.Application;

public sealed record ConsignmentDispatchInput(string Scope, string Number, DateTime WarningDate,
    string NumberMode, int NumberTemplateId, int CarrierId, int DriverId, bool IncludeInvoiceInfo,
    ConsignmentDispatchLine[] Lines,
    string? NumberApproval = null);
