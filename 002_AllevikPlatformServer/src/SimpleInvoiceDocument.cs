namespace Allevik.Platform.Server;

/// <summary>
/// One imported invoice for ErpSimpleSalesInvoiceWriter. The number is checked for duplicates
/// unless CheckDuplicateNumber is false; NumberPerCustomer and NumberPerDate narrow that check.
/// </summary>
internal sealed record SimpleInvoiceDocument(string Number, string Reference, DateTime Date, DateTime Due, string Description,
    int Currency, decimal Rate, SimpleInvoiceResolvedLine[] Lines, string AuditTitle, int Type, int PaymentId, int SalespersonId,
    int ProjectId, bool NumberPerCustomer, int CustomerBranchId, bool NumberPerDate, bool CheckDuplicateNumber = true);
