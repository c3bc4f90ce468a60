using Allevik.Platform.Application;
using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// The names the other parts read the constructor's services under.
/// </summary>
internal sealed partial class ReportSnapshotReader
{
    private readonly FormMenu argo = menu, sessions = menu, store = menu, erp = menu;
    private readonly ErpIdentityService argp = identities;
    private readonly ErpDatabaseSettings argq = settings, options = settings;
    private readonly IReportSource source = new ReportSystemSource(menu, settings);
    private readonly ReportDataCatalog argr = catalog, data = catalog;
    private readonly InvoiceEditorService? argt = dispatches, argw = invoicePrint, runner = invoicePrint;
    private readonly IConfiguration? argu = configuration;
    private readonly OrderEditorService? argy = orders;
    private readonly CustomerStatementService? argz = statements;
    private readonly CustomerGuideReportService? arha = guideReports;
    private readonly ChequeReceiptService? arhb = cheques;
    private readonly RiskAnalysisService? arhc = riskAnalysis;
    private readonly CustomerMenuReportService? arhi = customerMenuReports;
    private readonly RestaurantService? arhk = restaurant;
    private readonly ServiceMaintenanceService? arhl = maintenance;
    private readonly ProductionRecipeService? arhm = production;
    private readonly ProductionDocumentService? arhn = productions;
    private readonly ProductionCostingService? arho = costing;

    // Parts 10 and 8 read row fields under these names too.
    private static int arhy(Dictionary<string, object?> row, string name) => Int(row, name);
    private static int arie(Dictionary<string, object?> row, string name) => Int(row, name);
    private static int arik(Dictionary<string, object?> row, string name) => Int(row, name);
    private static decimal arij(Dictionary<string, object?> row, string name) => Dec(row, name);
    private static string arhz(Dictionary<string, object?> row, string name) => Text(row, name);
    private static string arif(Dictionary<string, object?> row, string name) => Text(row, name);
    private static string aril(Dictionary<string, object?> row, string name) => Text(row, name);

    /// <summary>The ERP amount-to-words method, found by name as a static overload taking one decimal.</summary>
    private static string words(Type wordsType, string method, decimal value) =>
        (string)(wordsType.GetMethod(method, [typeof(decimal)]) ?? throw new InvalidOperationException("ERP tutar yazı dönüşümü bulunamadı.")).Invoke(null, [value])!;

    private Task<ReportDataSnapshot> WarehousePrint(ReportPrintFilter input, CustomerAccess access, CancellationToken ct) => CreateWarehouseSnapshot(input, access, ct);

    /// <summary>The order print's state, as part 10 reads it.</summary>
    private sealed partial class jwk
    {
        public Func<string, (string, object?)[], Task<List<Dictionary<string, object?>>>> cyod = null!;
        public ReportSnapshotReader cyoc = null!;
        public ReportPrintFilter input = null!;
        public Dictionary<string, object?> header = null!;
        public IReadOnlyList<ReportDataColumn> headerColumns = null!, detailColumns = null!;
        public Type wordsType = null!;
        public List<Dictionary<string, object?>> currencies = null!;
    }
}
