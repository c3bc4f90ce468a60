/*
 * Adds to the snapshot reader its report-data source, the warehouse print entry point, and the
 * state object that carries the order print's shared values between steps.
 */
using Allevik.Platform.Application;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

internal sealed partial class ReportSnapshotReader
{
    /// <summary>
    /// Built once per reader from the same menu and settings the reader was constructed with.
    /// </summary>
    private readonly IReportSource source = new ReportSystemSource(menu, settings);

    /// <summary>The ERP amount-to-words method, found by name as a static overload taking one decimal.</summary>
    private static string words(Type wordsType, string method, decimal value) =>
        (string)(wordsType.GetMethod(method, [typeof(decimal)]) ?? throw new InvalidOperationException("ERP tutar yazı dönüşümü bulunamadı.")).Invoke(null, [value])!;

    /// <summary>
    /// Passes the filter and customer access straight to CreateWarehouseSnapshot.
    /// </summary>
    private Task<ReportDataSnapshot> WarehousePrint(ReportPrintFilter input, CustomerAccess access, CancellationToken ct) => CreateWarehouseSnapshot(input, access, ct);

    /// <summary>The order print's state, as part 10 reads it.</summary>
    private sealed partial class OrderPrintContext
    {
        /// <summary>
        /// Runs SQL with named parameters and returns its rows as dictionaries.
        /// </summary>
        public Func<string, (string, object?)[], Task<List<Dictionary<string, object?>>>> query = null!;
        public ReportSnapshotReader reader = null!;
        public ReportPrintFilter input = null!;
        public Dictionary<string, object?> header = null!;
        public IReadOnlyList<ReportDataColumn> headerColumns = null!, detailColumns = null!;
        public Type wordsType = null!;
        public List<Dictionary<string, object?>> currencies = null!;
    }
}
