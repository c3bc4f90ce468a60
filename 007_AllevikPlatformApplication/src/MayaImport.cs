/*
 * Turns a Maya service response into MayaDocument records for three modes: sales invoices (0),
 * purchase invoices (1) and receivables or collections (2). Parse checks the mode and the status
 * field. It then walks data.data.EtInvoice.item, or data.data.EtReceivables.item in mode 2, and
 * adds one document per array element, keyed by the day key and a running index. Field reads go
 * through NextrackImport helpers. Typed and Date turn conversion failures into an
 * ArgumentException that names the field. EditLine, Payment, the type-name lookups and Discount
 * are separate helpers over MayaLine values and the numeric type codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Newtonsoft.Json;

namespace Allevik.Platform.Application
{
    /// <summary>Maya alış/satış faturası ve tahsilat aktarımının saf kuralları.</summary>
    public static class MayaImport
    {
        public static string Text(JsonElement e, string key) => NextrackImport.Text(e, key);

        public static decimal Number(JsonElement e, string key) => NextrackImport.Number(e, key);

        /// <summary>
        /// Yields default(JsonElement), whose ValueKind is Undefined, when the property isn't
        /// found, which is why callers test ValueKind instead of catching.
        /// </summary>
        private static JsonElement Child(JsonElement e, string key) =>
            NextrackImport.TryProperty(e, key, out var value) ? value : default;

        private static string? NullableText(JsonElement e, string key) =>
            NextrackImport.NullableText(e, key);

        /// <summary>
        /// An absent key gives default(T), for example 0 for int, so a missing status or
        /// InvoiceType reads as 0. A present value is deserialized from its raw JSON text through
        /// Newtonsoft.
        /// </summary>
        private static T? Typed<T>(JsonElement e, string key)
        {
            if (!NextrackImport.TryProperty(e, key, out var value))
            {
                return default;
            }
            try
            {
                return JsonConvert.DeserializeObject<T>(value.GetRawText());
            }
            catch (Newtonsoft.Json.JsonException)
            {
                throw new ArgumentException("Maya alan tipi geçersiz: " + key);
            }
        }

        /// <summary>
        /// An absent date is not an error and comes back as DateTime.MinValue.
        /// </summary>
        private static DateTime Date(JsonElement e, string key)
        {
            if (!NextrackImport.TryProperty(e, key, out var value))
            {
                return DateTime.MinValue;
            }
            try
            {
                return ErpJsonDates.TypedWallClock(value);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                throw new ArgumentException("Maya tarih alanı geçersiz: " + key);
            }
        }

        private static DateTime Expiry(JsonElement h, DateTime fallback)
        {
            var expiry = Child(h, "ExpiryDate");
            // A missing or null ExpiryDate means no expiry (MinValue). A value that is present but
            // doesn't parse in the day-first tr-TR format falls back to the caller's date.
            if (expiry.ValueKind == JsonValueKind.Undefined || expiry.ValueKind == JsonValueKind.Null)
            {
                return DateTime.MinValue;
            }
            return DateTime.TryParse(
                Text(h, "ExpiryDate"),
                CultureInfo.GetCultureInfo("tr-TR"),
                DateTimeStyles.None,
                out var raw) ? ErpJsonDates.WallClock(raw) : fallback;
        }
        /// <summary>
        /// Each non-null argument overrides the field and everything else is kept. Sales lines
        /// round quantity to int and purchase lines round VAT, matching how Parse reads them.
        /// Convert.ToInt32 rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4. Price is
        /// stored as an absolute value while SourcePrice keeps the sign.
        /// </summary>
        public static MayaLine EditLine(MayaLine line, string? code = null, string? name = null,
            decimal? quantity = null, decimal? price = null, decimal? vat = null,
            decimal? discount = null, string? warehouse = null, bool purchase = false) => line with
            {
                Code = code ?? line.Code,
                Name = name ?? line.Name,
                Quantity = quantity.HasValue
                    ? (purchase ? quantity.Value : Convert.ToInt32(quantity.Value))
                    : line.Quantity,
                Price = price.HasValue ? Math.Abs(price.Value) : line.Price,
                SourcePrice = price ?? line.SourcePrice,
                Vat = vat.HasValue ? (purchase ? Convert.ToInt32(vat.Value) : vat.Value) : line.Vat,
                Discount = discount ?? line.Discount,
                Warehouse = warehouse ?? line.Warehouse
            };

        /// <summary>
        /// Maps a Maya payment method to the collection type codes that TypeName and ListTypeName
        /// label, for example 70 to 6 (credit card). Unknown methods give -1, which both lookups
        /// send to their default label.
        /// </summary>
        public static int Payment(int method) => method switch
        {
            11 => 0,
            70 => 6,
            1 => 2,
            2 => 3,
            3 => 13,
            _ => -1
        };

        /// <summary>
        /// Collection labels here are worded differently from TypeName's; invoice types fall
        /// through to TypeName.
        /// </summary>
        public static string ListTypeName(int type, bool collection) => collection ? type switch
        {
            0 => "Nakit Tahsilat",
            6 => "Kredi Kartı Tahsilatı",
            2 => "Müşteri Çeki",
            3 or 4 => "Müşteri Senedi",
            13 => "Havale Eft",
            _ => "Bilinmiyor!"
        } : TypeName(type, false);

        public static string TypeName(int type, bool collection) => collection ? type switch
        {
            0 => "Nakit Tahsilat", 6 => "Kredi Kartı Tahsilat",
            2 => "Alınan Çek",
            3 or 4 => "Alınan Senet",
            13 => "Havale/Eft Tahsilat", _ => "Diğer"
        } : type switch
        {
            1 => "Mal Alım Faturası",
            6 => "Alım İade Faturası",
            8 => "Toptan Satış Faturası",
            3 => "Toptan Satış İade Faturası",
            9 => "Verilen Hizmet Faturası",
            4 => "Alınan Hizmet (F.F) Faturası",
            _ => "Bilinmiyor?"
        };

        /// <summary>
        /// Converts an absolute discount amount into a percentage of quantity × |price|, capped at
        /// 100. With quantity 2, price 50 and discount 10, the result is 10 / 100 × 100 = 10; a
        /// discount of 150 gives 150, which is capped to 100. A zero subtotal or non-positive
        /// discount returns 0, which also avoids dividing by zero.
        /// </summary>
        public static decimal Discount(MayaLine l)
        {
            var subtotal = l.Quantity * Math.Abs(l.Price);
            return l.Discount > 0 && subtotal != 0
                ? Math.Min(100, l.Discount / subtotal * 100)
                : 0;
        }

        /// <summary>ET... alanlarından normalize belgeler.</summary>
        public static List<MayaDocument> Parse(JsonElement root, int mode, string dayKey)
        {
            if (mode is < 0 or > 2) throw new ArgumentException("Maya aktarım türü geçersiz.");
            // A missing status reads as 0 through Typed and is rejected like any other non-200
            // value.
            if (Typed<int>(root, "status") != 200)
            {
                throw new ArgumentException("Maya servisi başarısız yanıt döndürdü.");
            }
            var rows = Child(Child(Child(Child(root, "data"), "data"),
                mode == 2 ? "EtReceivables" : "EtInvoice"), "item");
            // Separates a missing list from one of the wrong type so the two failures give
            // different messages.
            if (rows.ValueKind == JsonValueKind.Undefined || rows.ValueKind == JsonValueKind.Null)
            {
                throw new ArgumentException("Maya yanıtında kayıt listesi bulunamadı.");
            }
            if (rows.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException("Maya yanıtının kayıt listesi geçersiz.");
            }
            var output = new List<MayaDocument>();
            // Shared by both branches and incremented once per row, so ids such as "key:0" and
            // "key:1" are unique within one call.
            var index = 0;
            foreach (var row in rows.EnumerateArray())
            {
                string S(string key) => Text(row, key);
                decimal N(string key) => Number(row, key);
                if (mode == 2)
                {
                    // A receivable has no lines: InvoiceDate and Baseline each fill two date
                    // slots, and the payment method is mapped through Payment.
                    var date = Date(row, "InvoiceDate");
                    output.Add(new MayaDocument($"{dayKey}:{index++}", mode,
                        S("DocumentNo"), S("ReceiptNo"), S("DocumentNo"), "", date, Date(row, "Baseline"),
                        Date(row, "Baseline"), NullableText(row, "CustomerNo"), "",
                        NullableText(row, "SalesAgentNo"), NullableText(row, "SalesAgentNo"), S("ItemText"),
                        N("Amount"), Payment(Typed<int>(row, "PaymentMethod")), "", date, "",
                        S("ReceiptNo"), S("Bank"), S("BillOfExchangeNo"), S("ReceiverNo"),
                        Array.Empty<MayaLine>(), null, S("SalesAgentNo")));
                    continue;
                }
                var h = Child(row, "InvoiceHeader");
                var purchase = mode == 1;
                string SE(string key) => Text(h, key);
                // Purchase invoices are dated by CreatedTime and sales invoices by BillingDate.
                // That date is also the fallback for an unparseable expiry.
                var time = Date(h, purchase ? "CreatedTime" : "BillingDate");
                var exp = Expiry(h, time);
                var items = Child(Child(row, "InvoiceItems"), "item");
                // A missing item list is also rejected, because Undefined is not Array.
                if (items.ValueKind != JsonValueKind.Array)
                {
                    throw new ArgumentException("Maya fatura kalem listesi geçersiz.");
                }
                MayaLine Line(JsonElement l)
                {
                    // Sales quantity is read as int and VAT as decimal; purchase lines do the
                    // opposite, like EditLine's purchase flag.
                    var quantity = purchase ? Number(l, "OrderQuantity") : Typed<int>(l, "OrderQuantity");
                    var vat = purchase ? Typed<int>(l, "VAT_RATE") : Number(l, "VAT_RATE");
                    // The absolute Price is stored, and the raw signed Price is passed again
                    // further along. The CreateDate and CreateTime fields are read only for sales
                    // lines and are null for purchases.
                    return new MayaLine(NullableText(l, "MaterialNo"), Text(l, "MaterialText"),
                        Text(l, purchase ? "PoUnit" : "SalesUnit"),
                        NullableText(l, purchase ? "StgeLoc" : "StorageLocation"), quantity,
                        Math.Abs(Number(l, "Price")), vat, Number(l, "Discount"), Number(l, "NetPrice"),
                        Number(l, "Vat"), Number(l, "TotalPrice"), Text(l, "Currency"),
                        Text(l, purchase ? "PoDocItem" : "SalesDocItem"), Number(l, "Price"),
                        Text(l, "DiscountRate"), purchase ? null : Date(l, "CreateDate"),
                        Text(l, "StorageLocation"), purchase ? null : Date(l, "CreateTime"));
                }
                // Materialized once so the document total (the sum of line totals) and the stored
                // lines come from the same array.
                var lines = items.EnumerateArray().Select(Line).ToArray();
                // The purchase and sales number fields are swapped between the first three
                // numbers. SapWasNull is true when the invoice or SAP number field is absent or
                // null.
                output.Add(new MayaDocument(
                    $"{dayKey}:{index++}", mode,
                    NullableText(h, purchase ? "EDocumentNo" : "InvoiceNo"),
                    SE(purchase ? "InvoiceNo" : "EDocumentNo"), SE(purchase ? "InvoiceNo" : "SapInvoiceNo"),
                    SE("OrderNo"), time, purchase ? time : exp, exp,
                    NullableText(h, purchase ? "VendorNo" : "CustomerNo"), purchase ? "" : SE("CustomerName"),
                    NullableText(h, purchase ? "VendorNo" : "SalesAgentNo"),
                    NullableText(h, purchase ? "PartnerNo" : "SalesAgentNo"),
                    SE(purchase ? "DriverName" : "Description"),
                    lines.Sum(l => l.Total), Typed<short>(h, "InvoiceType"),
                    purchase ? "1" : SE("EInvoiceType"), Date(h, "CreatedTime"), "", "", "", "", "", lines,
                    SapWasNull: Child(h, purchase ? "InvoiceNo" : "SapInvoiceNo").ValueKind
                        == JsonValueKind.Undefined || Child(h, purchase ? "InvoiceNo" : "SapInvoiceNo").ValueKind == JsonValueKind.Null));
            }
            return output;
        }
    }
}
