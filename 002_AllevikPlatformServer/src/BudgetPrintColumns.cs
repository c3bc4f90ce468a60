/*
 * Declares the column names and types of the two data tables the budget movement report prints
 * from.
 */
using Allevik.Platform.Application;

namespace Allevik.Platform.Server;

/// <summary>The tables of the budget movement form (XtraReportButceFormWeb).</summary>
internal static class BudgetPrintColumns
{
    /// <summary>
    /// The per-row table: identity, date, number and customer fields, ending in decimal debit,
    /// credit and balance.
    /// </summary>
    internal static readonly ReportDataColumn[] Movements =
    [
        new("ButceKodu", "string"), new("ButceAdi", "string"), new("HareketTuru", "string"), new("Id", "int"),
        new("Tarih", "dateTime"), new("No", "string"), new("Aciklama", "string"), new("CariKodu", "string"), new("CariAdi", "string"),
        new("Borc", "decimal"), new("Alacak", "decimal"), new("Bakiye", "decimal")
    ];
    /// <summary>
    /// The summary table: an int record count, two decimal totals and a print date-time.
    /// </summary>
    internal static readonly ReportDataColumn[] Header =
    [
        new("ButceKodu", "string"), new("ButceAdi", "string"), new("HareketTuru", "string"), new("KayitSayisi", "int"),
        new("ToplamBorc", "decimal"), new("ToplamAlacak", "decimal"), new("YazdirmaTarihi", "dateTime")
    ];
}
