using System.Data;

namespace Allevik.Platform.Application;

/// <summary>
/// The accounting transfer listing print (documents to pass to, or passed to, accounting): its
/// report mode, its filter's checks and the snapshot of the listing read.
/// </summary>
public static class AccountingTransferPrint
{
    /// <summary>The transfer modes: invoices (dbo.Belgeler) and receipts (dbo.DekontFisleri).</summary>
    public static readonly string[] Modes = ["invoices", "receipts"];

    /// <summary>Module 11 type 13; the report catalog has no data source for it yet.</summary>
    public static bool IsMode(int module, int type) => module == 11 && type == 13;

    /// <summary>
    /// The transfer filter belongs to this mode only, names a known transfer mode and a hidden choice
    /// 0–2; selected rows (1-based, 1–5000 distinct) come with the version of the listing they were
    /// numbered on.
    /// </summary>
    public static void Validate(ReportPrintFilter input)
    {
        if (!IsMode(input.Module, input.Type) || input.AccountingTransfer is not { } filter || !Modes.Contains(filter.Mode) || filter.Hidden is < 0 or > 2)
            throw new ArgumentException("Muhasebe aktarım baskısı filtresi geçersiz.");
        if (input.AccountingTransferRows is { } rows && (string.IsNullOrWhiteSpace(input.AccountingTransferVersion) || rows.Length > 5000 || rows.Any(r => r <= 0) || rows.Distinct().Count() != rows.Length)
            || input.AccountingTransferRows is null && input.AccountingTransferVersion is not null)
            throw new ArgumentException("Muhasebe aktarım satır seçimi geçersiz.");
    }

    /// <summary>The listing as one table (NewDataSet/Table1) printed with the free report layout.</summary>
    public static ReportDataSnapshot Create(DataTable table, string mode)
    {
        var columns = table.Columns.Cast<DataColumn>().Select(c => new ReportDataColumn(c.ColumnName, Type(c.DataType))).ToArray();
        var rows = table.Rows.Cast<DataRow>().Select(r => columns.ToDictionary(c => c.Name, c => r[c.Name] is DBNull ? null : r[c.Name])).ToArray();
        return new("NewDataSet", "Table1", "XtraReportBosSerbestRapor", [new ReportDataTable("Table1", columns, rows)],
            new() { ["Aktarım"] = mode });
    }

    private static string Type(Type type) =>
        type == typeof(int) ? "int" : type == typeof(short) ? "short" : type == typeof(long) ? "long" : type == typeof(decimal) ? "decimal"
        : type == typeof(double) ? "double" : type == typeof(bool) ? "boolean" : type == typeof(DateTime) ? "dateTime" : type == typeof(byte[]) ? "base64Binary" : "string";
}
