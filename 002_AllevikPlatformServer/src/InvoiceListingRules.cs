using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

internal static class InvoiceListingRules
{
    const string Report = "2-3-17";

    /// <summary>
    /// The invoice report program gives the report columns; any other program the listing.
    /// </summary>
    internal static bool IsReport(string program) => program == Report;

    internal static void Validate(InvoiceListingFilter f)
    {
        if (f is null || string.IsNullOrWhiteSpace(f.Program)) throw new ArgumentException("Fatura raporu filtresi gerekli.");
        if (f.From.Year < 1753 || f.To == DateOnly.MaxValue || f.From > f.To) throw new ArgumentException("Tarih aralığını kontrol edin.");
        if (f.Departments is not { Length: > 0 }) throw new ArgumentException("En az bir bölüm seçin.");
        if (f.CodeFrom is null || f.CodeTo is null) throw new ArgumentException("Cari kod aralığı geçersiz.");
        if (f.Visibility is not (null or "all" or "hidden" or "normal")) throw new ArgumentException("Gizli belge seçimi geçersiz.");
    }

    /// <summary>
    /// The listing names each document's type beside its code (TurAdi).
    /// </summary>
    internal static ReportDataTable Detail(ReportDataTable table)
    {
        foreach (var row in table.Rows) row["TurAdi"] = InvoicePrintRules.TypeName(Convert.ToInt32(row.GetValueOrDefault("Turu") ?? 0));
        return new ReportDataTable(table.Name, [.. table.Columns, new ReportDataColumn("TurAdi", "string")], table.Rows);
    }
}
