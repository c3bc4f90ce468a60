/*
 * Holds a fixed, ordered list of 53 column definitions, each pairing a name with one of three kind
 * strings ("text", "number" or "datetime") and an optional default value. All of it lives in one
 * static array that is built once and has no behaviour of its own.
 */
namespace Allevik.Platform.Server;

/// <summary>
/// Static and internal, so the class is never instantiated and is visible only inside this
/// assembly; Fields is its only state and is filled in once, when the type is initialized.
/// </summary>
internal static class VisionPlusRawSchema
{
    /// <summary>
    /// As a positional record, two Field values compare equal when Name, Kind and Default all
    /// match. Kind is a plain string, so the compiler does not limit it to the three values used
    /// below.
    /// </summary>
    internal sealed record Field(string Name, string Kind, string? Default = null);

    /// <summary>
    /// The collection expression keeps the entries in the order written, and each target-typed new
    /// builds a Field. Only CreatedDateTime has kind "datetime". Flag-like names such as IsFreeItem
    /// and IsCanceled have kind "number". No entry passes a Default, so every Default is null.
    /// </summary>
    internal static readonly Field[] Fields =
    [
        new("RecordState",                      "text"),
        new("Code",                             "text"),
        new("Description1",                     "text"),
        new("BranchId",                         "text"),
        new("CompanyId",                        "text"),
        new("CreatedDateTime",                  "datetime"),
        new("ProgressPaymentDetail",            "text"),
        new("ProgressPaymentCustomerDetail",    "text"),
        new("InvoiceLineSerial",                "text"),
        new("LineRefDocuments",                 "text"),
        new("LineNumber",                       "number"),
        new("ItemId",                           "text"),
        new("UnitSetId",                        "text"),
        new("UnitId",                           "text"),
        new("ConvFact1",                        "number"),
        new("ConvFact2",                        "number"),
        new("InvoiceQuantity",                  "number"),
        new("VatRate",                          "number"),
        new("TotalVat",                         "number"),
        new("TotalItemDiscount",                "number"),
        new("TotalOtherDiscount",               "number"),
        new("Price",                            "number"),
        new("GrossTotal",                       "number"),
        new("NetTotal",                         "number"),
        new("Genexp1",                          "text"),
        new("IsFreeItem",                       "number"),
        new("StatusId",                         "text"),
        new("IsCanceled",                       "number"),
        new("CancelReasonId",                   "text"),
        new("RefDocumentId",                    "text"),
        new("FreeReasonId",                     "text"),
        new("CalculatedVat",                    "number"),
        new("ContractId",                       "text"),
        new("SalesVolumeId",                    "text"),
        new("PriceListPrice",                   "number"),
        new("ProgressTransactionId",            "text"),
        new("SalesQuantity1",                   "number"),
        new("SalesUnit1Id",                     "text"),
        new("SalesQuantity2",                   "number"),
        new("SalesUnit2Id",                     "text"),
        new("SalesGrossTotal",                  "number"),
        new("SalesNetTotal",                    "number"),
        new("SalesPrice",                       "number"),
        new("SalesTotalVat",                    "number"),
        new("SalesVatRate",                     "number"),
        new("DiscountRateText",                 "text"),
        new("PackageQuantity",                  "number"),
        new("PieceQuantity",                    "number"),
        new("ContractDiscountRate",             "number"),
        new("ItemCardType",                     "text"),
        new("RejectedQuantity",                 "number"),
        new("RejectedQuantity1",                "number"),
        new("RejectedQuantity2",                "number"),
    ];
}
