namespace Allevik.Platform.Application;

/// <summary>
/// A received UBL DespatchAdvice, as IncomingDispatchUbl.Parse reads it.
/// </summary>
public sealed record IncomingDispatchDocument(string Number, string Uuid, DateTime Date, string Profile, string TypeCode, string SupplierTaxId, string SupplierName, string CustomerTaxId, string CustomerName, IncomingDispatchLine[] Lines);
/// <summary>
/// A despatch line: its number, the sender's product code, name, description, unit code,
/// delivered quantity, and the price with its currency when the line carries one.
/// </summary>
public sealed record IncomingDispatchLine(string Number, string Code, string Name, string Description, string Unit, decimal Quantity, decimal? Price, string Currency);
