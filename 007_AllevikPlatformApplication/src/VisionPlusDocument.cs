/*
 * Immutable record holding one document's header fields, money totals, a string-to-string location
 * map and its lines, plus optional error, warnings, listed customer code and source lines.
 */
namespace Allevik.Platform.Application;

/// <summary>
/// Record equality compares Location, Lines, Warnings and SourceLines by reference, because
/// dictionaries and arrays don't override Equals.
/// </summary>
public sealed record VisionPlusDocument(
    int Id,
    int Mode,
    string Number,
    string DocumentNumber,
    DateTime Date,
    string Currency,
    string Description,
    string Time,
    string CustomerCode,
    string CustomerName,
    string TaxNumber,
    string Salesperson,
    string? Payment,
    decimal Gross,
    decimal Net,
    decimal Discount,
    decimal Vat,
    Dictionary<string, string> Location,
    VisionPlusLine[] Lines,
    string Error = "",
    string[]? Warnings = null,
    bool HasLocation = false,
    string? ListedCustomerCode = null,
    string[]? SourceLines = null);
