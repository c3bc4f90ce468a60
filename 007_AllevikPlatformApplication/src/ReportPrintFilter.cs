/*
 * Carries the parameters for one print request as an immutable record, with most fields optional
 * so that each report reads only the ones it needs. Defaults apply when a value is left out:
 * Copies is 1, Visibility is "all", RiskIncludeDispatch is true, numbers are zero and references
 * are null. Minimum and WorkOrderQuantity accept JSON strings such as "12.5" as well as plain
 * numbers. Record equality compares array fields by reference, so two filters holding equal but
 * separate arrays are not equal.
 */
using System.Text.Json.Serialization;
using Allevik.Platform.Application.PreAccounting;

namespace Allevik.Platform.Application;

/// <summary>
/// A print filter relayed from a listing panel.
/// </summary>
public sealed record ReportPrintFilter(
    int Module, int Type, int LayoutId = 0, bool Erp = false, string? Version = null,
    int Copies = 1,
    System.DateOnly? From = null,
    System.DateOnly? To = null,
    int[]? CashIds = null, int DocumentId = 0, int CustomerId = 0,
    string Visibility = "all", string[]? Departments = null,
    int[]? ProjectIds = null, int[]? MaterialIds = null,
    bool PendingOnly = false, int Year = 0, int Month = 0,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    decimal Minimum = 0m,
    string? RiskToken = null, string? RiskNoFrom = null, string? RiskNoTo = null,
    bool RiskIncludeDispatch = true,
    bool RiskUnboundedFrom = false, bool RiskUnboundedTo = false,
    int RiskDetailId = 0, bool RiskLive = false,
    int RiskOrderId = 0, string? InvoiceKind = null, int[]? InvoiceIds = null,
    int[]? ChequeIds = null,
    CustomerOpenAccountsFilter? OpenAccounts = null,
    int[]? ChequeStatuses = null, int ChequeSort = 0,
    int[]? MobileCollectionIds = null, bool MobileAverageDue = false,
    BalanceRequest? Balance = null,
    string? PersonnelProgram = null,
    int[]? FixedAssetCustodyIds = null,
    int[]? BudgetMovementIds = null,
    int[]? BankAccountTypes = null,
    CustomerMenuReportFilter? CustomerMenu = null,
    MaterialStockMenuFilter? MaterialStock = null,
    string[]? MaterialReportRows = null,
    FinanceStatusFilter? FinanceStatus = null,
    string? MaterialReportVersion = null,
    string[]? SicilGroups = null,
    string? RetailLabelProgram = null,
    SlaughterReportFilter? Slaughter = null,
    string? RestaurantPrinter = null,
    string? ProductionKind = null,
    InvoiceListingFilter? InvoiceReport = null,
    AccountingTransferFilter? AccountingTransfer = null,
    int[]? AccountingTransferRows = null,
    string? AccountingTransferVersion = null,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    decimal? WorkOrderQuantity = null,
    ProductionCostingFilter? ProductionCosting = null,
    string? ProductionCostingVersion = null,
    string? WeighbridgeMode = null,
    int RiskAnalysisId = 0) {
    // This is an init-only property outside the positional parameters, so it is set through an
    // object initializer or by JSON deserialization rather than the constructor, and it stays null
    // otherwise.
    public ServiceReportRequest? ReceivedOrderReport { get; init; }
}
