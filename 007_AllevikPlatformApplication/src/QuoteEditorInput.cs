namespace Allevik.Platform.Application;

/// <summary>
/// A quote as the editor sends it. Id is the edited quote, CopyFromId the quote copied; RequestId
/// makes a save idempotent.
/// </summary>
public sealed record QuoteEditorInput
{
    public string Kind { get; init; } = "";
    public int Id { get; init; }
    public string Version { get; init; } = "";
    public int CopyFromId { get; init; }
    public string CopyVersion { get; init; } = "";
    public string Scope { get; init; } = "";
    public Guid RequestId { get; init; }
    public string Number { get; init; } = "";
    public string NumberingMode { get; init; } = "manual";
    public int NumberTemplateId { get; init; }
    public DateTime Date { get; init; }
    public int CustomerId { get; init; }
    public string Department { get; init; } = "";
    public int WarehouseId { get; init; }
    public int SalespersonId { get; init; }
    public int ShippingBranchId { get; init; }
    public int Status { get; init; }
    public string DocumentNumber { get; init; } = "";
    public string SpecialCode { get; init; } = "";
    public string AuthorizationCode { get; init; } = "";
    public string Description { get; init; } = "";
    public string PrivateDescription { get; init; } = "";
    public InvoiceCurrency Currency { get; init; } = new(1, 1m);
    public QuoteEditorLine[] Lines { get; init; } = [];
}
/// <summary>
/// A quote line: its order line values, where it ships from and what it was copied from.
/// AmountEntry "" prices the line; "gross" or "total" work from EnteredAmount.
/// </summary>
public sealed record QuoteEditorLine(OrderLineInput Value, string AmountEntry = "", decimal EnteredAmount = 0, int WarehouseId = 0, int SerialId = 0, int VariantId = 0,
    int WorkId = 0, int CopyLineId = 0);
/// <summary>
/// Printing keeps the converted total unrounded; Standard rounds it to kuruş.
/// </summary>
public enum QuoteCalculationProfile
{
    Standard,
    Printing
}
/// <summary>
/// The quote kinds: sales quotes given and purchase quotes received.
/// </summary>
public sealed record QuoteMode(string Kind, string Program, string Title)
{
    public static QuoteMode Get(string kind) => kind switch
    {
        "sales" => new(kind, "2-2-4", "Verilen Teklifler"),
        "purchases" => new(kind, "3-2-4", "Alınan Teklifler"),
        _ => throw new ArgumentException("Teklif türü geçersiz.")
    };
}
public static class QuoteContractRules
{
    /// <summary>
    /// Money to kuruş, midpoints away from zero.
    /// </summary>
    public static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
