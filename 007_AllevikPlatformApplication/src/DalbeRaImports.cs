/*
 * Turns an XLSX sheet into a header-and-rows string table and shows numeric columns as
 * invariant-culture decimals. It also deserializes JSON lists of three slip kinds into
 * DalberaDocument wrappers and rewrites their dates. Read builds the table from RawXlsxSheet
 * cells, and ToTable both validates the shape and supplies the DataTable that DalberaExcelCells
 * works on. NumericColumns links headers to numeric transfer fields through
 * DalberaExcelAliases.Transfer, and DisplayRows uses those indexes to reformat cells. Parse picks
 * a DTO type by mode and then passes each result through Normalize.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Data;
using System.Reflection;

namespace Allevik.Platform.Application;

/// <summary>
/// Holds an immutable snapshot of a sheet: Headers gives column names in sheet order, and each
/// entry of Rows is expected to have one value per header, which ToTable enforces.
/// </summary>
public sealed record DalberaExcelTable(string[] Headers, string[][] Rows)
{
    /// <summary>
    /// Expands each of the ten numeric field keys into its aliases and asks FindMatchedColumnName
    /// for the real header each alias matches. It then returns the indexes of headers whose exact
    /// text is in that set. If two columns share a matched name, both indexes are returned. An
    /// invalid shape throws ArgumentException through ToTable.
    /// </summary>
    public int[] NumericColumns()
    {
        using DataTable table = ToTable();
        var cells = new DalberaExcelCells(table);
        var numeric = new HashSet<string>(
            new[] { "miktar", "miktar2", "fiyat", "genelTutar", "kdvTutar", "brutAlacak", "iskontoTutar", "netAlacak", "kdvOraniExcel", "isk1Excel" }
                .SelectMany(k => DalberaExcelAliases.Transfer[k])
                .Select(a => cells.FindMatchedColumnName([a]))
                .Where(n => n != null)!);
        return Headers.Select((h, i) => (ColumnName: h, Index: i)).Where(p => numeric.Contains(p.ColumnName)).Select(p => p.Index).ToArray();
    }

    public string[][] DisplayRows()
    {
        // Parses each numeric cell through a scratch one-column, one-row tr-TR table, so it goes
        // through the same GetDecimalValue path as a real import row.
        var numeric = NumericColumns().ToHashSet();
        using DataTable table = new();
        table.Locale = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        table.Columns.Add("Value");
        var row = table.NewRow();
        table.Rows.Add(row);
        var reader = new DalberaExcelCells(table);
        return Rows.Select(values => values.Select((value, index) =>
        {
            // Non-numeric cells pass through untouched, and Rows itself is never modified because
            // a new jagged array is built.
            if (!numeric.Contains(index))
            {
                return value;
            }

            // The single shared row is overwritten for every numeric cell just before it is read.
            // This only works because Select evaluates each cell in sequence under the outer
            // ToArray.
            row[0] = value;
            return reader.GetDecimalValue(row, ["Value"])
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }).ToArray()).ToArray();
    }

    public DataTable ToTable()
    {
        // The limit of 16384 is the XLSX column limit. Every row must match the header count, and
        // no header may be null, or DataTable building would misalign or fail.
        if (Headers == null || Rows == null || Headers.Length < 1
                || Headers.Length > 16384
                || Rows.Any(r => r == null || r.Length != Headers.Length)
                || Headers.Any(h => h == null))
        {
            throw new ArgumentException("Excel sütun veya satır yapısı geçersiz.");
        }
        DataTable table = new();
        table.Locale = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
        // Columns.Add throws DuplicateNameException for a repeated header name, so duplicate
        // headers are rejected here as well.
        foreach (string header in Headers) table.Columns.Add(header);
        // Null cells become empty strings. The caller owns the returned table and must dispose it,
        // as NumericColumns and Read do with using.
        foreach (string[] row in Rows) table.Rows.Add(row.Select(v => (object)(v ?? "")).ToArray());
        return table;
    }

    /// <summary>
    /// The highest column and row among the stored cell keys define the sheet size. If the sheet
    /// has no cells, Max throws InvalidOperationException.
    /// </summary>
    public static DalberaExcelTable Read(byte[] bytes)
    {
        var sheet = RawXlsxSheet.Read(bytes);
        using DataTable temp = new();
        var cells = new DalberaExcelCells(temp);
        int columns = sheet.Cells.Keys.Max(cells.ExcelRefToCol);
        int rows = sheet.Cells.Keys.Max(cells.ExcelRefToRow);
        // The limit of 1,048,576 is the XLSX row limit. columns is at least 1 whenever the column
        // lookup returns 1-based indexes.
        if (columns < 1 || columns > 16384 || rows > 1_048_576)
        {
            throw new ArgumentException("Excel hücre aralığı XLSX sınırlarını aşıyor.");
        }
        // Row 1 supplies the headers. A missing or blank header cell is named from its column
        // number, so column 3 becomes "Kolon3".
        var headers = Enumerable.Range(1, columns).Select(col =>
        {
            string h = sheet.Cells.GetValueOrDefault(cells.ColToExcelRef(col) + "1");
            return h is not null && !string.IsNullOrWhiteSpace(h) ? h : "Kolon" + col.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }).ToArray();
        var data = new List<string[]>();
        // Only row numbers that have at least one stored cell are visited, from row 2 upward in
        // ascending order, so fully absent rows never produce entries.
        foreach (int r in sheet.Cells.Keys.Select(cells.ExcelRefToRow).Where(r => r >= 2).Distinct().Order())
        {
            // Each value is normalized with its column's header as context. A missing cell is
            // treated as an empty string.
            var values = Enumerable.Range(1, columns)
                .Select(col => cells.NormalizeCellValue(
                    sheet.Cells.GetValueOrDefault(cells.ColToExcelRef(col)
                        + r.ToString(System.Globalization.CultureInfo.InvariantCulture)) ?? "", headers[col - 1]))
                .ToArray();
            // A row whose every normalized value is blank or whitespace is dropped.
            if (values.Any(v => !string.IsNullOrWhiteSpace(v))) data.Add(values);
        }
        DalberaExcelTable table = new(headers, data.ToArray());
        using DataTable check = table.ToTable();
        return table;
    }
}
public static class DalberaImport
{
    /// <summary>
    /// Modes 0 and 1 both deserialize order slips, mode 2 current-account slips, and mode 3
    /// safe-deposit slips with IO equal to 1 only. Other modes throw before the JSON is read. A
    /// JSON literal null gives JsonSerializationException, and null list entries are skipped.
    /// </summary>
    public static List<DalberaDocument> Parse(string json, int mode)
    {
        List<DalberaDocument> documents = mode is < 0 or > 3
            ? throw new ArgumentException("Dalbera aktarım türü geçersiz.")
            : (mode < 2
                ? (JsonConvert.DeserializeObject<List<DalbeRaOrderSlip>>(json) ?? throw new JsonSerializationException())
                    .Where(d => d != null).Select(d => new DalberaDocument(mode, d, null, null, null)).ToList()
                : (mode == 2
                    ? (JsonConvert.DeserializeObject<List<DalbeRaCurrAccSlip>>(json) ?? throw new JsonSerializationException())
                        .Where(d => d != null).Select(d => new DalberaDocument(mode, null, d, null, null)).ToList()
                    : (JsonConvert.DeserializeObject<List<DalbeRaSafeDepositSlip>>(json) ?? throw new JsonSerializationException())
                        .Where(d => d != null && d.IO == 1).Select(d => new DalberaDocument(mode, null, null, d, null)).ToList()));
        foreach (DalberaDocument document in documents)
            Normalize((object?)document.Order ?? (object?)document.Credit ?? document.Cash);
        return documents;
    }

    /// <summary>
    /// Walks the object graph in place. Enumerables other than strings are walked item by item. On
    /// objects, public DateTime and DateTime? properties are rewritten through WallClock, and
    /// List&lt;&gt; properties are recursed into. Other nested objects are not visited, and null
    /// lists or items stop the walk.
    /// </summary>
    private static void Normalize(object value)
    {
        if (value == null) return;
        if (value is IEnumerable en and not string)
        {
            foreach (object item in en) Normalize(item);
            return;
        }
        foreach (PropertyInfo p in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (p.PropertyType == typeof(DateTime) || p.PropertyType == typeof(DateTime?))
            {
                // A null DateTime? fails the pattern and stays null.
                if (p.GetValue(value) is DateTime d) p.SetValue(value, ErpJsonDates.WallClock(d));
            }
            else if (p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                Normalize(p.GetValue(value));
        }
    }

    /// <summary>
    /// Delegates entirely to ErpImportPresentation.Value.
    /// </summary>
    public static object? BrowserValue(object? value) => ErpImportPresentation.Value(value);
}
/// <summary>
/// Order slip as deserialized by Newtonsoft from the JSON property names. Its dates, including
/// those in Items, are rewritten by Normalize after deserialization.
/// </summary>
public class DalbeRaOrderSlip {
	/// <summary>
	/// Stays null when the JSON omits it; Normalize then skips it.
	/// </summary>
	public List<DalbeRaOrderItem> Items { get; set; }
	public string Oid { get; set; }
	public int Type { get; set; }

	public DateTime ActualDate { get; set; }

	public DateTime? DueDate { get; set; }

	public DateTime? ShipmentDate { get; set; }

	public string SlipNo { get; set; }

	public string DocumentNo { get; set; }

	public bool IsEInvoice { get; set; }

	public bool VATIncluded { get; set; }

	public DateTime? CanceledDate { get; set; }

	public int SlipState { get; set; }

	public List<DalbeRaConversionDetail> ConversionDetails { get; set; }
	public string CurrentAccountCode { get; set; }

	public string CurrentAccountName { get; set; }

	public string CurrentAccountERPCode { get; set; }

	public string CurrentAccountCustomCode4 { get; set; }

	public string ShipToCurrentAccountCode { get; set; }

	public string ShipToCurrentAccountCustomCode4 { get; set; }

	public string ShipToCurrentAccountName { get; set; }

	public string ShipToAddress1 { get; set; }

	public string ShipToAddress2 { get; set; }

	public string StaffShortCustomCode1 { get; set; }

	public string StaffERPCode { get; set; }

	public string StaffName { get; set; }

	public decimal GrandTotal { get; set; }

	public string AddDescription1 { get; set; }

	public string Description { get; set; }

	public string SourceWarehouseCode { get; set; }

	public string SourceWarehouseERPCode { get; set; }
}
/// <summary>
/// Line of an order slip. Its ten discount rates and ten discount amounts are carried exactly as
/// delivered.
/// </summary>
public class DalbeRaOrderItem {
	public string ProductCode { get; set; }

	public string ProductName { get; set; }

	public string ProductERPCode { get; set; }

	public string ProductCustomCode2 { get; set; }

	public decimal Quantity { get; set; }

	public decimal BaseQuantity { get; set; }

	public decimal UnitPrice { get; set; }

	public bool VATInc { get; set; }

	public bool IsFree { get; set; }

	public decimal VAT { get; set; }

	public decimal Dis1 { get; set; }

	public decimal Dis2 { get; set; }

	public decimal Dis3 { get; set; }

	public decimal Dis4 { get; set; }

	public decimal Dis5 { get; set; }

	public decimal Dis6 { get; set; }

	public decimal Dis7 { get; set; }

	public decimal Dis8 { get; set; }

	public decimal Dis9 { get; set; }

	public decimal Dis10 { get; set; }

	public decimal Dis1Amount { get; set; }

	public decimal Dis2Amount { get; set; }

	public decimal Dis3Amount { get; set; }

	public decimal Dis4Amount { get; set; }

	public decimal Dis5Amount { get; set; }

	public decimal Dis6Amount { get; set; }

	public decimal Dis7Amount { get; set; }

	public decimal Dis8Amount { get; set; }

	public decimal Dis9Amount { get; set; }

	public decimal Dis10Amount { get; set; }

	public string WarehouseCode { get; set; }

	public string WarehouseERPCode { get; set; }

	public string ProductUnitName { get; set; }

	public string RowDescription { get; set; }
}
/// <summary>
/// One conversion link of an order slip. It is reached through the ConversionDetails list but has
/// no date properties to rewrite.
/// </summary>
public class DalbeRaConversionDetail {
	public int Type { get; set; }

	public string SourceSlipOid { get; set; }

	public string SourceSlipSlipNo { get; set; }

	public string TargetSlipDocumentNo { get; set; }
}
/// <summary>
/// Current-account slip used for mode 2. Both ActualDate and CreatedOn are rewritten by Normalize.
/// </summary>
public class DalbeRaCurrAccSlip {
	public List<DalbeRaCurrAccItem> Items { get; set; }
	public string Oid { get; set; }
	public int Type { get; set; }

	public DateTime ActualDate { get; set; }

	public DateTime CreatedOn { get; set; }

	public string SlipNo { get; set; }

	public string Description { get; set; }

	public decimal Debit { get; set; }

	public decimal Credit { get; set; }

	public string StaffOid { get; set; }

	public string StaffUserName { get; set; }

	public string StaffName { get; set; }

	public string StaffERPCode { get; set; }

	public string StaffShortCustomCode1 { get; set; }

	public int TransferStatus { get; set; }
}
/// <summary>
/// Line of a current-account slip. Its ActualDate and DueDate are rewritten when Normalize recurses
/// into Items.
/// </summary>
public class DalbeRaCurrAccItem {
	public int CurrentAccountOid { get; set; }
	public string CurrentAccountCode { get; set; }

	public string CurrentAccountName { get; set; }

	public string CurrentAccountERPCode { get; set; }

	public string CurrentAccountCustomCode4 { get; set; }

	public int? PaymentPlanOid { get; set; }

	public string PaymentPlanCode { get; set; }

	public string PaymentPlanName { get; set; }

	public string ReceiptNumber { get; set; }

	public DateTime ActualDate { get; set; }

	public DateTime? DueDate { get; set; }

	public decimal Debit { get; set; }

	public decimal Credit { get; set; }

	public string CurrencyCode { get; set; }

	public decimal ExchangeRate { get; set; }

	public string Description { get; set; }
}
/// <summary>
/// Safe-deposit slip used for mode 3, which has no item list, so Normalize only rewrites
/// ActualDate.
/// </summary>
public class DalbeRaSafeDepositSlip {
	public string Oid { get; set; }
	/// <summary>
	/// Parse keeps only slips whose value here is 1.
	/// </summary>
	public int IO { get; set; }
	public int Type { get; set; }

	public string SafeDepositCode { get; set; }

	public string SafeDepositName { get; set; }

	public string SafeDepositERPCode { get; set; }

	public string CurrentAccountCode { get; set; }

	public string CurrentAccountName { get; set; }

	public string CurrentAccountERPCode { get; set; }

	public string CurrentAccountCustomCode4 { get; set; }

	public DateTime ActualDate { get; set; }

	public string SlipNo { get; set; }

	public string ReceiptNumber { get; set; }

	public string Description { get; set; }

	public decimal Amount { get; set; }

	public decimal IOAmount { get; set; }

	public decimal Debit { get; set; }

	public decimal Credit { get; set; }

	public decimal LocalAmount { get; set; }

	public string StaffUserName { get; set; }

	public string StaffName { get; set; }

	public string StaffERPCode { get; set; }

	public string StaffShortCustomCode1 { get; set; }

	public string RowDescription { get; set; }
}
