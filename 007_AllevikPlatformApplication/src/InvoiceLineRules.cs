namespace Allevik.Platform.Application;

/// <summary>
/// The ERP invoice types: 3 and 7–9 are sales invoices, 1, 4 and 6 purchase invoices.
/// </summary>
public static class InvoiceDocumentTypes
{
    public static bool Sales(int type) => type is 3 or 7 or 8 or 9;
    public static bool Purchases(int type) => type is 1 or 4 or 6;
    /// <summary>
    /// The standard invoice editor edits the sales and purchase types only.
    /// </summary>
    public static bool Editable(int type) => Sales(type) || Purchases(type);
}

public static class InvoiceCurrencyRules
{
    /// <summary>
    /// The currency type must be a positive ERP currency number and the rate positive up to
    /// 100,000,000.
    /// </summary>
    public static void Validate(InvoiceCurrency? currency)
    {
        if (currency is null || currency.Type is <= 0 or > short.MaxValue || currency.Rate is <= 0 or > 100000000)
            throw new ArgumentException("Döviz türü ve pozitif kuru kontrol edin.");
    }
}

public static class InvoiceExtraTaxRules
{
    /// <summary>
    /// Rate percent of the line's net after discounts; 0 without an extra tax.
    /// </summary>
    public static decimal Amount(InvoiceEditInput input, InvoiceLineInput line, decimal net) =>
        line.ExtraTax is { } tax ? net * tax.Rate / 100m : 0m;

    /// <summary>
    /// A Stopaj tax is withheld from the line, so it counts negative.
    /// </summary>
    public static decimal SignedAmount(InvoiceLineInput line, decimal amount) => line.ExtraTax?.Stopaj == true ? -amount : amount;
}

public static class InvoiceLineExtraRules
{
    /// <summary>
    /// No extra is valid. Ids may not be negative, the withholding pay may not exceed its
    /// denominator, and the texts must fit their columns.
    /// </summary>
    public static void Validate(InvoiceLineExtra? extra)
    {
        if (extra is null) return;
        if (extra.ProjectId < 0 || extra.JobId < 0 || extra.BudgetId < 0 || extra.CostCenterId < 0 || extra.FixedAssetId < 0
            || extra.WithholdingPay < 0 || extra.WithholdingDenominator < 0 || extra.WithholdingPay > extra.WithholdingDenominator)
            throw new ArgumentException("Kalem proje, bütçe, masraf merkezi veya tevkifat oranı geçersiz.");
        if (extra.WithholdingCode?.Length > 50 || extra.CustomerMaterialCode?.Length > 100 || extra.CustomsCode?.Length > 50 || extra.PackageType?.Length > 50
            || new[] { extra.DetailDescription, extra.Description2, extra.Description3, extra.Description4, extra.Description5 }.Any(text => text?.Length > 1000))
            throw new ArgumentException("Kalem açıklama veya kod alanları çok uzun.");
    }
}

/// <summary>
/// The measurement columns of a document line: length, width and thickness, outer and inner
/// diameter (mm), roll, pieces, cutting tolerance (mm) and scrap rate (%).
/// </summary>
public static class InvoiceLineMeasurements
{
    public static readonly string[] Fields = ["OlcuL", "OlcuW", "OlcuTh", "OlcuOuthDim", "OlcuIInnDim", "OlcuRoll", "OlcuPiech", "OlcuCuttToler", "OlcuScrapRate"];

    /// <summary>
    /// No measurements are valid; keys must be measurement fields and values not negative.
    /// </summary>
    public static void Validate(IReadOnlyDictionary<string, decimal?>? values, string document)
    {
        if (values is null) return;
        if (values.Any(pair => !Fields.Contains(pair.Key) || pair.Value < 0))
            throw new ArgumentException(document + " kalemi ölçü alanları geçersiz.");
    }

    /// <summary>
    /// The quantity the measurements give. Cutting type 0 is a sheet (length × width × thickness),
    /// 1 a round bar and 2 a tube (by the diameters); each piece is cut longer by the tolerance and
    /// the scrap rate is added. Conversion 0 gives kilograms (density in kg/m³), 1 square metres
    /// and 2 metres.
    /// </summary>
    public static decimal Quantity(IReadOnlyDictionary<string, decimal?> values, decimal density, int cuttingType, int conversion)
    {
        decimal V(string key) => values.GetValueOrDefault(key) ?? 0;
        var pieces = V("OlcuPiech") > 0 ? V("OlcuPiech") : 1;
        var length = V("OlcuL") + V("OlcuCuttToler");
        var scrap = 1 + V("OlcuScrapRate") / 100;
        var area = cuttingType switch
        {
            0 => V("OlcuW") * V("OlcuTh"),
            1 => (decimal)Math.PI / 4 * V("OlcuOuthDim") * V("OlcuOuthDim"),
            2 => (decimal)Math.PI / 4 * (V("OlcuOuthDim") * V("OlcuOuthDim") - V("OlcuIInnDim") * V("OlcuIInnDim")),
            _ => throw new ArgumentException("Kesim tipi geçersiz.")
        };
        return conversion switch
        {
            0 => length * area / 1_000_000_000m * density * pieces * scrap,
            1 => length * V("OlcuW") / 1_000_000m * pieces * scrap,
            2 => length / 1000m * pieces * scrap,
            _ => throw new ArgumentException("Ölçü miktar dönüşüm türü geçersiz.")
        };
    }
}

public static class DocumentLotRules
{
    /// <summary>
    /// A line without a lot is valid; a lot is named by a positive id.
    /// </summary>
    public static void Validate(InvoiceLotInput? lot)
    {
        if (lot is not null && lot.LotId <= 0) throw new ArgumentException("Lot seçimi geçersiz.");
    }

    /// <summary>
    /// The lot movement direction (TUR) of a document type: purchase returns (2, 12) and sales
    /// (6–9, 16–19) take stock out (-1); every other type brings it in (1).
    /// </summary>
    public static int Direction(int type) => type is 2 or 12 or >= 6 and <= 9 or >= 16 and <= 19 ? -1 : 1;

    /// <summary>
    /// A change may not take the lot balance below zero.
    /// </summary>
    public static void CheckBalance(decimal balance, decimal change)
    {
        if (balance + change < 0) throw new CardRuleException($"Lot bakiyesi yetersiz. Kalan: {balance:0.####}", 409);
    }
}
