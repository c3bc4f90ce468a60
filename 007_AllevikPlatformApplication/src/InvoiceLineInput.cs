
/*
 * Holds the input for one invoice line as an immutable positional record, in which only the first
 * seven values are required and the rest default to empty, zero or null.
 */
namespace Allevik.Platform.Application;

/// <summary>
/// Record equality compares the Discounts and SerialIds arrays by reference, so two inputs whose
/// arrays hold the same values are unequal unless they share the same array instances.
/// </summary>
public sealed record InvoiceLineInput(int Id, int MaterialId, string Unit, decimal Quantity, decimal Price, decimal Vat, decimal[] Discounts, string Description = "", int UnitSequence = 0, decimal? UnitFactor = null, InvoiceLineExtra Extra = null, InvoiceCurrency Currency = null, InvoiceExtraTax ExtraTax = null, int DispatchSourceId = 0, InvoiceLotInput Lot = null, int[] SerialIds = null, int? VariantId = null, string VariantBarcode = null, MixedPackageLink MixedPackage = null, int? PaymentId = null, ImportedManualAmounts ImportedManual = null, InvoiceOrderSource OrderSource = null, decimal? EnteredTotal = null);
