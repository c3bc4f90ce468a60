namespace Allevik.Platform.Application;

/// <summary>
/// A received UBL DespatchAdvice, as IncomingDispatchUbl.Parse reads it.
/// </summary>
public sealed record IncomingDispatchDocument(string Number, string Uuid, DateTime Date, string Profile, string TypeCode, string SupplierTaxId, string SupplierName, string CustomerTaxId, string CustomerName, IncomingDispatchLine[] Lines);
