/*
 * Turns JSON records from an import feed into NextrackDocument values: receipts in collection
 * mode, and invoices with their lines otherwise. Parse reads every field through helpers built on
 * TryProperty. These helpers match keys without regard to case. A missing or JSON-null key gives
 * empty text, zero or a fallback, and a malformed value becomes an ArgumentException naming the
 * key. Payment turns payment-method text into a numeric code, PaymentName turns a code into a
 * label, and EditLine and Discount adjust or evaluate single lines.
 */
using System.Text.Json;
using Newtonsoft.Json;
using JsonException = Newtonsoft.Json.JsonException;
namespace Allevik.Platform.Application;

public static class NextrackImport
{
    /// <summary>
    /// Returns a copy in which each non-null argument replaces its field. Quantity is rounded to
    /// int by Convert.ToInt32, so 2.5 becomes 2 and 3.5 becomes 4. A price of -12.5 sets Price to
    /// 12.5, while SourcePrice keeps -12.5.
    /// </summary>
    public static NextrackLine EditLine(NextrackLine line, string? code = null, string? name = null, decimal? quantity = null, decimal? price = null, decimal? vat = null,
        decimal? discount = null) => line with { Code = code ?? line.Code, Name = name ?? line.Name,
            Quantity = quantity is null ? line.Quantity : Convert.ToInt32(quantity.Value),
            Price = price is null ? line.Price : Math.Abs(price.Value), SourcePrice = price ?? line.SourcePrice,
            Vat = vat ?? line.Vat, Discount = discount ?? line.Discount };
    public static bool TryProperty(JsonElement e, string key, out JsonElement value)
    {
        value = default;
        if (e.ValueKind != JsonValueKind.Object) return false;
        bool found = false;
        // The loop does not stop at a match, so when several keys differ only in case, the last
        // one wins.
        foreach (var p in e.EnumerateObject()) if (p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)) { value = p.Value; found = true; }
        return found;
    }
    public static string? NullableText(JsonElement e, string key) => TryProperty(e, key, out var value) && value.ValueKind != JsonValueKind.Null ? Text(e, key) : null;
    public static string Text(JsonElement e, string key)
    {
        if (!TryProperty(e, key, out var value) || value.ValueKind == JsonValueKind.Null) return "";
        // Newtonsoft reads the raw JSON token, and a token it cannot turn into a string raises
        // ArgumentException naming the key.
        try { return JsonConvert.DeserializeObject<string>(value.GetRawText()) ?? ""; } catch (JsonException) { throw new ArgumentException("Nextrack metin alanı geçersiz: " + key); }
    }
    public static decimal Number(JsonElement e, string key)
    {
        if (!TryProperty(e, key, out var value) || value.ValueKind == JsonValueKind.Null) return 0;
        // Works like Text: a missing or null key gives 0, and an unreadable token raises
        // ArgumentException.
        try { return JsonConvert.DeserializeObject<decimal>(value.GetRawText()); } catch (JsonException) { throw new ArgumentException("Nextrack sayısal alanı geçersiz: " + key); }
    }
    private static DateTime Date(JsonElement e, string key, DateTime fallback)
    {
        if (!TryProperty(e, key, out var value) || value.ValueKind == JsonValueKind.Null) return fallback;
        // The conversion is left to ErpJsonDates.TypedWallClock, and only its JsonException is
        // rewrapped.
        try { return ErpJsonDates.TypedWallClock(value); } catch (JsonException) { throw new ArgumentException("Nextrack tarih alanı geçersiz: " + key); }
    }
    public static int Payment(string value)
    {
        var lower = value.Trim().ToLowerInvariant();
        // Order matters here. The exact "banktransfer" check yields -1 before the substring test
        // for "transfer" could yield 13. Card words are checked before cheque words, so "card
        // check" gives 6. Anything unmatched, including empty text, gives -1.
        return lower == "banktransfer" ? -1 : lower == "cash" || lower == "nakit" ? 0
            : lower == "creditcard" || new[] { "credit", "card", "visa" }.Any(lower.Contains) ? 6
            : new[] { "havale", "eft", "transfer", "wire" }.Any(lower.Contains) ? 13
            : new[] { "check", "cheque", "cek" }.Any(lower.Contains) ? 2
            : new[] { "senet", "promissory" }.Any(lower.Contains) ? 4 : -1;
    }
    /// <summary>
    /// Codes without a label, including -1, map to the unknown text.
    /// </summary>
    public static string PaymentName(int type) => type switch { 0 => "Nakit Tahsilat", 6 => "Kredi Kartı Tahsilat", 2 => "Alınan Çek", 4 => "Alınan Senet", 13 => "Havale/Eft Tahsilat", _ => "Bilinmiyor!" };
    /// <summary>
    /// Turns a line's discount amount into a percentage of quantity times price, capped at 100. For
    /// example, 4 × 25 with 15 off gives 15. No discount or a zero gross gives 0.
    /// </summary>
    public static decimal Discount(NextrackLine l) { var gross = l.Quantity * l.Price; return l.Discount <= 0 || gross == 0 ? 0 : Math.Min(100, l.Discount / gross * 100); }
    public static NextrackDocument? Parse(JsonElement e, bool collection, DateTime start, DateTime end)
    {
        var date = Date(e, collection ? "transactionDate" : "invoiceDate", DateTime.MinValue);
        // A missing or null date falls back to MinValue, and MinValue is treated as invalid.
        if (date == DateTime.MinValue) throw new ArgumentException("Nextrack belge tarihi geçersiz.");
        // The modification date falls back to the document date, and invoices try createdDate
        // first.
        var modified = Date(e, "lastModifiedDate", collection ? date : Date(e, "createdDate", date));
        string S(string k) => Text(e, k); decimal N(string k) => Number(e, k);
        if (collection)
        { if (!new[] { "Receipt", "CustomerReceipt" }.Contains(S("transactionType").Trim(), StringComparer.OrdinalIgnoreCase) || S("paymentMethod").Trim().Equals("BankTransfer", StringComparison.OrdinalIgnoreCase)) return null;
          // A receipt is kept if its own date or its modification date falls in the inclusive day
          // range; times of day are ignored.
          if (!((date.Date >= start.Date && date.Date <= end.Date) || (modified.Date >= start.Date && modified.Date <= end.Date))) return null;
          // A receipt with neither id nor referenceNumber is skipped rather than rejected.
          var id0 = string.IsNullOrWhiteSpace(S("id")) ? S("referenceNumber") : S("id"); if (string.IsNullOrWhiteSpace(id0)) return null;
          return new(id0, true, S("referenceNumber"), S("referenceNumber"), "Nextrack" + id0, date, Date(e, "dueDate", date), NullableText(e, "customerErpCode"), "", "", "",
              S("description"), N("amount"), Payment(S("paymentMethod")), S("status"), S("transactionType"), S("currency"), S("bankName"), string.IsNullOrWhiteSpace(S("accountNumber")) ? S("bankBranch") : S("accountNumber"), S("invoiceNumber"), "", "", modified, [],
              "", "", "", null, null); }
        // Invoices are not filtered by the date range. The document number prefers a trimmed
        // eInvoiceNumber. A "return" marker in document type, status or invoice type sets trade
        // code 3; otherwise it is 8. Each line keeps the absolute unit price as its price and the
        // signed one as its source price. A line with no createdDate takes the invoice date.
        var code = S("invoiceNumber"); var eInvoice = S("eInvoiceNumber"); var documentNo = string.IsNullOrWhiteSpace(eInvoice) ? code : eInvoice.Trim(); var trade = new[] { S("documentType"), S("status"), S("invoiceType") }.Any(x => x.Contains("return", StringComparison.OrdinalIgnoreCase)) ? 3 : 8; var lines = TryProperty(e, "lines", out var array) && array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Select(l => new NextrackLine(NullableText(l, "productErpCode"), Text(l, "productName"), Text(l, "unitType"), Convert.ToInt32(Number(l, "quantity")), Math.Abs(Number(l, "unitPrice")), Number(l, "vatRate"), Number(l, "discountAmount"), Number(l, "netAmount"), Number(l, "vatAmount"), Number(l, "unitPrice"), Number(l, "discountRate"), Date(l, "createdDate", date))).ToArray() : [];
        // The due date is cut to its date part only when it is present. The description joins the
        // non-blank customer name and delivery note number with a pipe.
        return new(code, false, documentNo, string.IsNullOrWhiteSpace(eInvoice) ? eInvoice : code, "Nextra" + code, date, TryProperty(e, "dueDate", out var d) && d.ValueKind != JsonValueKind.Null ? Date(e, "dueDate", date).Date : date, NullableText(e, "customerErpCode"), S("customerName"),
            NullableText(e, "salesRepCode"), S("salesRepName"), string.Join(" | ",
                new[] { S("customerName"), S("deliveryNoteNumber") }.Where(s => !string.IsNullOrWhiteSpace(s))),
            N("totalAmount"), trade, S("status"), "", "TRY", "", "", "", S("orderNumber"), S("invoiceType"), modified, lines,
            "", "", "", null, null);
    }
}
