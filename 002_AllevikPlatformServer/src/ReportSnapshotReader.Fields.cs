using Microsoft.Extensions.Configuration;

namespace Allevik.Platform.Server;

/// <summary>
/// The names the other parts read the constructor's services under.
/// </summary>
internal sealed partial class ReportSnapshotReader
{
    private readonly FormMenu argo = menu, sessions = menu, store = menu;
    private readonly ErpIdentityService argp = identities;
    private readonly ErpDatabaseSettings argq = settings, options = settings;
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
}
