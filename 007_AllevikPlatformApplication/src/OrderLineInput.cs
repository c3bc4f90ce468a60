namespace Allevik.Platform.Application;

/// <summary>
/// An order or quote line as the editors send it. PriceMode "local" prices in the local currency,
/// "currency" by ForeignPrice at the line's (or document's) rate. Discounts has six slots.
/// EnteredTotal, when set, drives a reverse calculation from the line total.
/// </summary>
public sealed record OrderLineInput
{
    public int Id { get; init; }
    public int MaterialId { get; init; }
    public string Unit { get; init; } = "";
    public int UnitSequence { get; init; } = 1;
    public decimal UnitFactor { get; init; } = 1;
    public decimal Quantity { get; init; }
    public decimal Price { get; init; }
    public decimal Vat { get; init; }
    public decimal[] Discounts { get; init; } = new decimal[6];
    public decimal WithholdingPay { get; init; }
    public decimal WithholdingDenominator { get; init; }
    public string? WithholdingCode { get; init; }
    public string PriceMode { get; init; } = "local";
    public decimal? ForeignPrice { get; init; }
    public decimal? EnteredTotal { get; init; }
    public InvoiceCurrency? Currency { get; init; }
    public string? MaterialVersion { get; init; }
    public string Description { get; init; } = "";
    public string DetailDescription { get; init; } = "";
    public int ProjectId { get; init; }
    public int PaymentId { get; init; }
    public int CostCenterId { get; init; }
    public IReadOnlyDictionary<string, decimal?>? Measurements { get; init; }
}

public sealed record OrderLineAmounts(decimal Gross, decimal Discount, decimal Net, decimal Tax, decimal Withholding, decimal Total, decimal UnitPrice, decimal ForeignUnitPrice, decimal ForeignTotal);

/// <summary>
/// ForeignTotal is the document total at the document's rate.
/// </summary>
public sealed record OrderAmounts(OrderLineAmounts[] Lines, decimal Gross, decimal Discount, decimal Net, decimal Tax, decimal Withholding, decimal Total, decimal ForeignTotal);
