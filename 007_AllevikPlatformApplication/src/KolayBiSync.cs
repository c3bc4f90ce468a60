/*
 * Turns invoice JSON into immutable invoice records and maps their lines into simple imported
 * invoice lines. Read tries several alternative property names and a nested "header" object, using
 * small helpers that return empty text, zero or a default element instead of throwing on missing
 * or mistyped values. ReadLine converts each line element and turns the discount into a
 * percentage. Line and Amounts then pass a line to ErpSimpleInvoiceRules.
 */
using System.Globalization;
using System.Text.Json;

namespace Allevik.Platform.Application;

public sealed record KolayBiInvoice(
        int Id, string Number, string Uuid, DateTime Date, DateTime Due, string Customer,
        string TaxNumber, int CustomerId, string Description, string Currency, string Status,
        string StatusCode, string TypeCode, string ElectronicStatus, decimal Subtotal, decimal Tax,
        decimal Total, decimal Rate, KolayBiLine[] Lines, bool Purchase = false, string TaxOffice = "")
{
    public short ErpType => Purchase ? (short)1 : (short)8;
    public bool Cancelled => StatusCode.ToLowerInvariant() is "cancelled" or "rejected";
    /// <summary>
    /// The prefix keeps purchase and sales references apart for the same Id, e.g. Id 42 gives
    /// "KBA42" or "KB42". Invariant culture keeps the digits free of culture formatting.
    /// </summary>
    public string Reference => (Purchase ? "KBA" : "KB") + Id.ToString(CultureInfo.InvariantCulture);
}

public static class KolayBiRules
{
    public static SimpleImportedLineAmounts Amounts(KolayBiLine line) => ErpSimpleInvoiceRules.Amounts(Line(line));

    public static SimpleImportedInvoiceLine Line(KolayBiLine line)
    {
        // A zero quantity becomes 1, so a line with quantity 0 and price 50 is passed on as 1 ×
        // 50.
        decimal Quantity = line.Quantity == 0 ? 1 : line.Quantity;
        // Only the first of the six discount slots carries the line's percentage. The other five
        // are always zero.
        return new SimpleImportedInvoiceLine(Quantity, line.Unit, line.Price, line.Vat,
            new[] { line.Discount, 0, 0, 0, 0, 0 }, line.Net, line.Tax, line.Total, line.Description,
            0, "");
    }

    /// <summary>
    /// Returns a default element, whose kind is Undefined, when e is not an object or lacks the
    /// property. Chained lookups through missing parents therefore just yield Undefined.
    /// </summary>
    static JsonElement Get(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value) ? value : default;
    /// <summary>
    /// A missing or null top-level value falls back to the same name under "header".
    /// </summary>
    static JsonElement Field(JsonElement e, string name) { var value = Get(e, name); return value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? Get(Get(e, "header"), name) : value; }
    static string Text(JsonElement e) => e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? "" : e.ToString().Trim();
    /// <summary>
    /// Strings are parsed with invariant culture and NumberStyles.Any, so "1,234.50" gives 1234.50.
    /// Unparseable text gives 0.
    /// </summary>
    static decimal Number(JsonElement e) => e.ValueKind == JsonValueKind.Number ? e.GetDecimal() : decimal.TryParse(Text(e), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0;
    /// <summary>
    /// Only whole numbers within int range are cast. For example, 12.5 falls through to
    /// int.TryParse("12.5"), which fails and yields 0.
    /// </summary>
    static int Id(JsonElement e) => e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var value) && value == decimal.Truncate(value) && value >= int.MinValue && value <= int.MaxValue ? (int)value : int.TryParse(Text(e), out var id) ? id : 0;
    static DateTime Date(JsonElement e) => ErpJsonDates.Read(e);

    public static KolayBiInvoice Read(JsonElement e, bool purchase = false)
    {
        // The first positive value among id, commercial_doc_id and document_id wins.
        int Id = KolayBiRules.Id(Get(e, "id"));
        if (Id <= 0) Id = KolayBiRules.Id(Get(e, "commercial_doc_id"));
        if (Id <= 0) Id = KolayBiRules.Id(Get(e, "document_id"));
        string Uuid = Text(Get(e, "uuid"));
        if (Uuid == "") Uuid = Text(Get(e, "e_document_uuid"));
        DateTime Date = KolayBiRules.Date(Field(e, "issue_date")), Due = KolayBiRules.Date(Field(e, "due_date"));
        // A due date that reads as DateTime.MinValue takes the issue date.
        if (Due == DateTime.MinValue) Due = Date;
        var total = Get(e, "total");
        decimal Rate = Number(Get(total, "exchange_rate"));
        // A missing or non-positive exchange rate is treated as 1.
        if (Rate <= 0) Rate = 1;
        var associate = Get(e, "associate");
        if (associate.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            associate = Get(Get(e, "header"), "associate");
        string Customer = Text(Get(associate, "full_name"));
        // Joins name and surname and trims the result, so a surname "B" with no name gives "B".
        if (Customer == "") Customer = (Text(Get(associate, "name")) + " " + Text(Get(associate, "surname"))).Trim();
        var lines = Get(e, "lines");
        if (lines.ValueKind != JsonValueKind.Array)
            lines = Get(e, "items");
        // Drops lines that have zero quantity, zero amount and an empty code together.
        KolayBiLine[] Lines = lines.ValueKind == JsonValueKind.Array ? lines.EnumerateArray()
            .Select(ReadLine).Where(l => l.Quantity != 0 || l.Amount != 0 || l.Code != "").ToArray() : Array.Empty<KolayBiLine>();
        return new KolayBiInvoice(Id, Text(Field(e, "serial_no")), Uuid, Date, Due, Customer, Text(Get(associate, "identity_no")),
            KolayBiRules.Id(Get(associate, "id")), Text(Field(e, "description")), Text(Get(e, "currency")),
            Text(Get(Get(e, "commercial_doc_status"), "description")), Text(Get(Get(e, "commercial_doc_status"), "value")),
            Text(Get(Get(e, "commercial_doc_type"), "value")), Text(Get(e, "e_document_status")), Number(Get(total, "subtotal")),
            Number(Get(total, "total_vat")), Number(Get(total, "grand_total")), Rate, Lines,
            purchase || Text(Get(Get(e, "commercial_doc_type"), "value")).Equals("purchase_invoice", StringComparison.OrdinalIgnoreCase),
            Text(Get(associate, "tax_office")));
    }

    static KolayBiLine ReadLine(JsonElement e)
    {
        var product = Get(e, "product");
        string Code = Text(Get(product, "code")); if (Code == "") Code = Text(Get(e, "product_code"));
        string Name = Text(Get(product, "name")); if (Name == "") Name = Text(Get(e, "name"));
        string Description = Text(Get(e, "description")); if (Description == "") Description = Text(Get(product, "description"));
        decimal Amount = Number(Get(e, "amount")), Total = Number(Get(e, "grand_total"));
        if (Total == 0) Total = Number(Get(e, "total"));
        decimal DiscountValue = Number(Get(e, "discount_value")), DiscountTotal = Number(Get(e, "discount_amount"));
        // Percentage discounts are used as given. Otherwise the amount is converted to a
        // percentage: 15 off an amount of 150 gives 10.0000.
        decimal Discount = Text(Get(Get(e, "discount_type"), "value")) == "percentage" && DiscountValue > 0
            ? DiscountValue : DiscountTotal > 0 && Amount > 0 ? decimal.Round(DiscountTotal / Amount * 100, 4) : 0;
        return new KolayBiLine(Code, Name, Number(Get(e, "quantity")), Text(Get(Get(e, "unit"), "description")),
            Number(Get(e, "unit_price")), Number(Get(e, "vat_value")), Discount, Amount, Number(Get(e, "subtotal")),
            Number(Get(e, "vat_amount")), Total, Description);
    }
}
