/*
 * Turns source rows keyed by Turkish column names into KoskaInvoice dictionaries keyed by the
 * names in Fields. MapRows passes each row to Map. Rows that map are added to the batch's Rows
 * list, and rows that throw one of the caught exception types are added to Errors, so the rest of
 * the batch still goes through. Map picks the unit and its factor through InvoiceUnits, checks the
 * document type, divides the unit price by the factor and fills six discount rate and total pairs.
 */
namespace Allevik.Platform.Application;

/// <summary>
/// Row holds the source ID, Invoice holds the BelgeNo value, and Error holds the message shown for
/// that row.
/// </summary>
public sealed record KoskaRowError(int Row, string Invoice, string Error);

public sealed record KoskaBatch(List<KoskaInvoice> Rows, List<KoskaRowError> Errors);

/// <summary>
/// Tek Koska gönderim satırı; satış faturası gönderimine giden alan kümesini taşır.
/// </summary>
public sealed class KoskaInvoice : Dictionary<string, object>
{
    /// <summary>
    /// Each entry gives a target name, a type label and a flag; the flag is true only for the
    /// twelve discount entries, which Map writes as null when the source rate is missing.
    /// </summary>
    public static readonly KoskaField[] Fields =
    [
        new("InvoiceNo", "string", false),
        new("RowNum", "int", false),
        new("CustomerNo", "string", false),
        new("CustomerName", "string", false),
        new("ProductNo", "string", false),
        new("ProductName", "string", false),
        new("Quantity", "double", false),
        new("UnitCode", "string", false),
        new("Unit", "string", false),
        new("AddedDate", "dateTime", false),
        new("UnitPrice", "double", false),
        new("TotalPrice", "double", false),
        new("Discount", "double", false),
        new("DiscountTotal_1", "double", true),
        new("DiscountRate_1", "double", true),
        new("DiscountTotal_2", "double", true),
        new("DiscountRate_2", "double", true),
        new("DiscountTotal_3", "double", true),
        new("DiscountRate_3", "double", true),
        new("DiscountTotal_4", "double", true),
        new("DiscountRate_4", "double", true),
        new("DiscountTotal_5", "double", true),
        new("DiscountRate_5", "double", true),
        new("DiscountTotal_6", "double", true),
        new("DiscountRate_6", "double", true),
        new("WithoutVat", "double", false),
        new("Vat", "double", false),
        new("SnCustNo", "string", false),
        new("SnCustName", "string", false),
        new("Guid", "string", false),
        new("DocumentDescription", "string", false),
        new("SoftwareName", "string", false),
    ];

    /// <summary>
    /// Koska satırlarını gönderim satırlarına dönüştürür. Bozuk satır gönderimi
    /// bloklamaz, rapora satır bazlı düşer.
    /// </summary>
    public static KoskaBatch MapRows(IEnumerable<Dictionary<string, object?>> rows, string customerNo, string companyTitle)
    {
        var batch = new KoskaBatch([], []);
        foreach (var row in rows)
        {
            try
            {
                batch.Rows.Add(Map(row, customerNo, companyTitle));
            }
            catch (Exception exception) when (exception is ArgumentException or ArithmeticException or FormatException or InvalidCastException)
            {
                // A missing ID is reported as 0 and a missing BelgeNo as an empty string;
                // ArgumentException messages are kept because Map writes them with row context,
                // and other caught exceptions get one generic conversion message.
                batch.Errors.Add(new KoskaRowError(
                    Convert.ToInt32(row.GetValueOrDefault("ID") ?? 0),
                    Convert.ToString(row.GetValueOrDefault("BelgeNo")) ?? "",
                    exception is ArgumentException ? exception.Message : "Satırın sayısal değerleri dönüştürülemiyor."));
            }
        }
        return batch;
    }

    public static KoskaInvoice Map(IReadOnlyDictionary<string, object?> row, string customerNo, string companyTitle)
    {
        // Reads a value as invariant-culture text; a missing key or null value gives an empty
        // string.
        static string H(IReadOnlyDictionary<string, object?> source, string key) => Convert.ToString(source.GetValueOrDefault(key), System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        static decimal M(IReadOnlyDictionary<string, object?> source, string key)
        {
            var value = source.GetValueOrDefault(key);
            // A missing or null required amount throws ArgumentException naming the row ID, so
            // MapRows reports it as a row error.
            if (value is null) throw new ArgumentException($"Koska satır {H(source, "ID")}: {key} mali değeri eksik.");
            return Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        }
        // For optional amounts, a missing value gives null; Quantity and Vat later turn that null
        // into 0.
        static decimal? M0(IReadOnlyDictionary<string, object?> source, string key)
        {
            var value = source.GetValueOrDefault(key);
            return value is null ? null : Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Birim adı boş ve BrmSira en fazla 1 ise birim çözümleyiciye bırakılır ve onun
        // çarpanı kullanılır; aksi halde taban birim (sıra 1) okunur, çarpan BrmCarpani'dan gelir.
        var unitName = H(row, "Brm");
        // Example: Brm empty and BrmSira missing (read as 0) gives singleUnit true; Brm "KG", or
        // BrmSira 2, takes the Read path instead.
        var singleUnit = string.IsNullOrWhiteSpace(unitName) && Convert.ToInt32(row.GetValueOrDefault("BrmSira") ?? 0) is 0 or 1;
        InvoiceUnit unit = singleUnit
            ? InvoiceUnits.Resolve(row, new InvoiceLineInput(
                Id: 0, MaterialId: 0, Unit: "", Quantity: 1, Price: 0, Vat: 0, Discounts: new decimal[6],
                UnitSequence: 1))
            : InvoiceUnits.Read(row).Single(u => u.Sequence == 1);
        var factor = singleUnit ? unit.Factor : M(row, "BrmCarpani");
        // A zero factor is rejected here, before UnitPrice divides by it.
        if (factor == 0) throw new ArgumentException($"Koska satır {H(row, "ID")}: birim çarpanı sıfır.");
        // Turu is cast to int, so any fraction is dropped before the check against 3, 6, 7 and 8.
        var documentType = (int)M(row, "Turu");
        if (documentType is not (3 or 6 or 7 or 8)) throw new ArgumentException("Koska belge türü desteklenmiyor.");
        // Only a boolean true counts as the scrap warehouse; any other value, including missing,
        // gives SAGLAM.
        var scrapWarehouse = row.GetValueOrDefault("BozukUrunAmbari") is true;
        // Example: BrmFiyati 120 with factor 12 gives UnitPrice 10. DocumentDescription is just
        // "SATIS" for types 7 and 8, "AL.IADE " plus BOZUK or SAGLAM for type 3, and "SAT.IADE "
        // plus BOZUK or SAGLAM for type 6.
        var result = new KoskaInvoice
        {
            ["InvoiceNo"] = row.GetValueOrDefault("BelgeNo"),
            ["RowNum"] = (int)M(row, "ID"),
            ["CustomerNo"] = customerNo,
            ["CustomerName"] = companyTitle,
            ["ProductNo"] = H(row, "MalzemeKodu"),
            ["ProductName"] = H(row, "MalzemeKodu"),
            ["Quantity"] = (double)M0(row, "AnaMiktari").GetValueOrDefault(),
            ["UnitCode"] = unit.Name,
            ["Unit"] = unit.Name,
            ["AddedDate"] = row.GetValueOrDefault("BelgeTarihi") is DateTime defaultDate
                ? defaultDate.Date
                : throw new ArgumentException($"Koska satır {H(row, "ID")}: başlık tarihi eksik."),
            ["UnitPrice"] = (double)(M(row, "BrmFiyati") / factor),
            ["TotalPrice"] = (double)M(row, "Brut"),
            ["Discount"] = (double)M(row, "IskTutari"),
            ["WithoutVat"] = (double)M(row, "Net"),
            ["Vat"] = (double)M0(row, "Kdv").GetValueOrDefault(),
            ["SnCustNo"] = row.GetValueOrDefault("CariKodu"),
            ["SnCustName"] = row.GetValueOrDefault("CariAdi"),
            ["DocumentDescription"] = documentType is 7 or 8 ? "SATIS" : (documentType == 3 ? "AL.IADE " : "SAT.IADE ") + (scrapWarehouse ? "BOZUK" : "SAGLAM"),
            ["SoftwareName"] = "Allevik Erp",
        };
        // A discount total is read only when its rate exists. For example, if Isk2 is missing,
        // both DiscountRate_2 and DiscountTotal_2 are null even when Isk2Tutar has a value.
        for (var discount = 1; discount <= 6; discount++)
        {
            var rate = M0(row, "Isk" + discount);
            result["DiscountRate_" + discount] = rate is null ? null : (double)rate.Value;
            var total = rate is null ? null : M0(row, "Isk" + discount + "Tutar");
            result["DiscountTotal_" + discount] = total is null ? null : (double)total.Value;
        }
        return result;
    }
}
