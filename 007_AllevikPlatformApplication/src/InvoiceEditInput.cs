namespace Allevik.Platform.Application;

/// <summary>
/// A standard invoice as the editor sends it. Kind is "sales" or "purchases"; Type is the ERP
/// invoice type; NumberingMode is "manual", "standard" or "dynamic". ShippingBranchId is the
/// customer branch (CariSubeId) shipped to; DispatchBilling names the dispatches an invoice bills.
/// </summary>
public sealed record InvoiceEditInput(string Kind, int Id, string Version, int Type, string Number, DateTime Date, int CustomerId, string Department,
    int WarehouseId, int SalespersonId, DateTime DueDate, string Description, string PrivateDescription, string DocumentNumber, string SpecialCode,
    string AuthorizationCode, decimal GeneralDiscount, bool VatIncluded, InvoiceLineInput[] Lines, string Scope, string NumberingMode, int NumberTemplateId,
    bool Hidden = false, IncomingInvoiceReference? Incoming = null, InvoicePlannedPayment? PlannedPayment = null, InvoiceTransport? Transport = null,
    int? BranchId = null, InvoiceCurrency? Currency = null, int? ShippingBranchId = null, int[]? DispatchBilling = null);
/// <summary>
/// Currency type 1 is the local currency, at rate 1.
/// </summary>
public sealed record InvoiceCurrency(int Type, decimal Rate);
/// <summary>
/// The line's further fields: project, job and budget, the withholding (Pay/Denominator of the
/// VAT), descriptions, the customer's own material code, customs code, package type, cost centre
/// and the measurements (OlcuL, OlcuW, ...).
/// </summary>
public sealed record InvoiceLineExtra(int ProjectId, int JobId, int BudgetId, string WithholdingCode, decimal WithholdingPay, decimal WithholdingDenominator,
    string DetailDescription, string Description2, string Description3, string Description4, string Description5, string CustomerMaterialCode,
    string CustomsCode, string PackageType, int CostCenterId, IReadOnlyDictionary<string, decimal?>? Measurements = null, bool FixedAsset = false, int? FixedAssetId = null);
/// <summary>
/// An extra tax (Ek Vergi) of the line at Rate percent of the net; VAT is charged on it at
/// VatRate. A Stopaj tax is withheld, so it lowers the total instead of raising it.
/// </summary>
public sealed record InvoiceExtraTax(string Code, decimal Rate, decimal VatRate = 0, bool Stopaj = false);
/// <summary>
/// The lot the line's quantity moves.
/// </summary>
public sealed record InvoiceLotInput(int LotId);
/// <summary>
/// The order line an invoice line was converted from.
/// </summary>
public sealed record InvoiceOrderSource(int OrderId, int OrderLineId);
/// <summary>
/// Amounts an imported document fixed by hand, kept instead of the calculated ones.
/// </summary>
public sealed record ImportedManualAmounts(decimal Net, decimal Tax, decimal Total);
/// <summary>
/// The carrier, driver and plate of a loading order, and the date it leaves.
/// </summary>
public sealed record InvoiceTransport(int CarrierId, int DriverId, string Plate, bool ForeignPlate, DateTime DispatchDate = default);
